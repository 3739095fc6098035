/*
 * Runs mfind end to end in a fresh Sandbox for each test, checking exit code, standard output,
 * standard error and file contents. The constructor seeds a.txt and b.txt, and Dispose deletes the
 * folder, so one test's edits never reach another. The asserted exit codes are 0 when something
 * matched or was replaced, 1 when nothing matched, and 2 for errors or an aborted confirmation.
 */
using System;
using System.IO;
using Xunit;

namespace Belravio.MFind.Tests {
    /// <summary>
    /// mfind をユーザーと同じように実行して、ジョブごとの結果を確かめます。
    /// </summary>
    public class ProgramTests : IDisposable {
        private readonly Sandbox box = new Sandbox();

        public ProgramTests() {
            this.box.Write("a.txt", "hello world\nfoo\nHello again\n");
            this.box.Write("b.txt", "nothing\nhello b\n");
        }

        public void Dispose() => this.box.Dispose();

        /// <summary>
        /// Running with no arguments prints the same help as /? and exits 0; help lines end in
        /// \r\n.
        /// </summary>
        [Theory]
        [InlineData()]
        [InlineData("/?")]
        public void HelpPrintsVersionAndOptions(params String[] args) {
            var (code, output, _) = this.box.Run("", args);
            Assert.Equal(0, code);
            Assert.StartsWith("mfind 1.0.0.0 - ", output);
            Assert.Contains("  /S  サブディレクトリも検索します\r\n", output);
        }

        [Fact]
        public void SearchesFilesLineByLine() {
            // /N adds line numbers and /i ignores case, so "Hello again" matches; the missing file
            // only adds a message on standard error, and the run still exits 0.
            var (code, output, error) = this.box.Run("", "/N", "/hello/i", "a.txt", "missing.txt", "b.txt");
            Assert.Equal((0, "a.txt:1: hello world\na.txt:3: Hello again\nb.txt:2: hello b\n"), (code, output));
            Assert.Contains("ファイル \"missing.txt\" は存在しません。", error);

            // With one named file no file name prefix is printed, and exit code 1 means no line
            // matched.
            Assert.Equal((0, "hello world\n"), this.box.Output("", "/hello/", "a.txt"));
            Assert.Equal((1, ""), this.box.Output("", "/zzz/", "a.txt"));
        }

        [Fact]
        public void InvertPrintsLinesThatDoNotMatch() {
            Assert.Equal((0, "foo\nHello again\n"), this.box.Output("", "/V", "/hello/", "a.txt"));
        }

        [Fact]
        public void WildcardsAndSubfolders() {
            Directory.CreateDirectory(this.box.PathOf("sub"));
            this.box.Write("sub/x.txt", "hello sub\n");
            // Without /S the wildcard matches only files in the working folder.
            var (_, output, _) = this.box.Run("", "/hello/", "*.txt");
            Assert.Contains("a.txt: hello world\n", output);
            Assert.DoesNotContain("sub", output);
            (_, output, _) = this.box.Run("", "/S", "/hello/", "*.txt");
            Assert.Contains("sub/x.txt: hello sub\n", output);
            Assert.Contains("b.txt: hello b\n", output);
        }

        [Fact]
        public void ReadsStandardInput() {
            // With no file arguments the lines come from standard input, while "-" among other
            // files names standard input and is printed as "-".
            Assert.Equal((0, "hello in\n"), this.box.Output("hello in\nno\n", "/hello/"));
            Assert.Equal((0, "a.txt: hello world\n-: hello in\n"), this.box.Output("hello in\n", "/hello/", "a.txt", "-"));
        }

        [Fact]
        public void ReplaceShowsBeforeAndAfter() {
            // Without /W the line is shown before and after replacement, the \cA control character
            // appears as ^A, a hint to use /W goes to standard error, and a.txt is left unchanged.
            var (code, output, error) = this.box.Run("", @"/hello/\cA$0/", "a.txt");
            Assert.Equal(0, code);
            Assert.Equal("hello world\n===> ^Ahello world\n^Ahello world\n\n", output);
            Assert.Contains("/W オプションを指定してください", error);
            Assert.StartsWith("hello world\n", this.box.Read("a.txt"));
        }

        [Fact]
        public void QuietReplacesWithoutDisplay() {
            // /Q prints only the replaced line, with no before and after display.
            Assert.Equal((0, "bye world\n"), this.box.Output("", "/Q", "/hello/bye/", "a.txt"));
        }

        [Fact]
        public void WriteBackupAndUtf8Mark() {
            // A stale backup longer than the new one shows that /B overwrites a.txt.old
            // completely, leaving no old tail.
            this.box.Write("a.txt.old", "an older and much longer backup than the file\n");
            Assert.Equal(0, this.box.Run("", "/W", "/B", "/foo/bar/", "a.txt").Code);
            Assert.Equal("hello world\nbar\nHello again\n", this.box.Read("a.txt"));
            Assert.Equal("hello world\nfoo\nHello again\n", this.box.Read("a.txt.old"));

            // /W8 writes the result back as UTF-8 with a byte order mark.
            this.box.Run("", "/W8", "/nothing/x/", "b.txt");
            Assert.Equal("\uFEFFx\nhello b\n"u8.ToArray(), File.ReadAllBytes(this.box.PathOf("b.txt")));
        }

        [Fact]
        public void ConfirmAsksOnTerminal() {
            this.box.Write("c.txt", "aaa\nbbb aaa\n");
            // Keys y then n accept the first match and decline the second, so only the first aaa
            // becomes X.
            var (code, output, _) = this.box.RunOnTerminal("yn", "/C", "/W", "/aaa/X/", "c.txt");
            Assert.Equal(0, code);
            Assert.Contains("置換しますか? (Y/N) Yes", output);
            Assert.Contains("置換しますか? (Y/N) No", output);
            Assert.Equal("X\nbbb aaa\n", this.box.Read("c.txt"));

            (code, output, _) = this.box.RunOnTerminal("q", "/C", "/W", "/X/Y/", "c.txt");
            Assert.Equal(2, code);
            Assert.Contains("置換処理は中止されました。", output);
            Assert.Equal("X\nbbb aaa\n", this.box.Read("c.txt"));

            // Run redirects standard input instead of using a terminal, so /C is ignored with a
            // warning.
            var (_, _, error) = this.box.Run("", "/C", "/X/Y/", "c.txt");
            Assert.Contains("/C オプションは無視されます。", error);
        }

        [Fact]
        public void FileUnitReplacesAcrossLines() {
            // /M matches against the whole file, so \n in the pattern spans the line break.
            Assert.Equal(0, this.box.Run("", "/M", "/W", @"/world\nfoo/X/", "a.txt").Code);
            Assert.Equal("hello X\nHello again\n", this.box.Read("a.txt"));
        }

        [Fact]
        public void PatternsFromFileAndStandardInput() {
            this.box.Write("p.txt", "/foo/\n\n/again/\n");
            // From a file the blank line is skipped and both patterns are used.
            Assert.Equal((0, "foo\nHello again\n"), this.box.Output("", "/P:p.txt", "a.txt"));
            // From standard input the blank line ends the list, so only /foo/ applies.
            Assert.Equal((0, "foo\n"), this.box.Output("/foo/\n\n/again/\n", "/P", "a.txt"));
        }

        [Fact]
        public void ShiftJisAndEucJp() {
            this.box.WriteBytes("sj.txt", 0x90, 0xA2, 0x8A, 0x45, 0x0A);  // "世界\n"
            Assert.Equal((0, "世界\n"), this.box.Output("", "/ES", "/世界/", "sj.txt"));
            // /ES reads the file as Shift_JIS, and the expected bytes show /WE writing the
            // replaced text in EUC-JP.
            this.box.Run("", "/ES", "/WE", "/世/界/", "sj.txt");
            Assert.Equal(new Byte[] { 0xB3, 0xA6, 0xB3, 0xA6, 0x0A }, File.ReadAllBytes(this.box.PathOf("sj.txt")));  // "界界\n"
        }

        [Theory]
        [InlineData("/Z", "/x/", "a.txt")]
        [InlineData("/a/b/z", "a.txt")]
        [InlineData("/(/", "a.txt")]
        [InlineData(@"/a/\c1/", "a.txt")]
        [InlineData("/C", "/Q", "/a/b/", "a.txt")]
        [InlineData("/N", "a.txt")]
        [InlineData("/P")]
        [InlineData("/E:nonesuch", "/a/", "a.txt")]
        public void ErrorsExitWithTwo(params String[] args) {
            // Standard input always holds a pattern so the /P case has something to read; every
            // error must leave standard output empty.
            var (code, output, error) = this.box.Run("/a/\n", args);
            Assert.Equal((2, ""), (code, output));
            Assert.NotEqual("", error);
        }

        [Fact]
        public void ArgumentsAfterThePatternAreFiles() {
            // After the pattern, "-v" is a file name, but an absolute path starting with "/" still
            // fails with exit code 2 unless "--" comes before it.
            this.box.Write("-v", "hello v\n");
            Assert.Equal((0, "hello v\n"), this.box.Output("", "/hello/", "-v"));
            Assert.Equal(2, this.box.Run("", "/hello/", this.box.PathOf("a.txt")).Code);
            Assert.Equal((0, "hello world\n"), this.box.Output("", "/hello/", "--", this.box.PathOf("a.txt")));
        }
    }
}
