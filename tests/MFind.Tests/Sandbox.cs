/*
 * Gives each test its own temporary folder and runs the built mfind.dll there through dotnet as a
 * child process, feeding standard input and collecting exit code, standard output and standard
 * error. RunOnTerminal wraps the same run in a pseudo-terminal, so keys reach the program as
 * typing. Dispose deletes the folder with everything the run created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Belravio.MFind.Tests {
    /// <summary>
    /// 新しい一時フォルダで、ビルドされた mfind.dll を子プロセスとして実行します。
    /// </summary>
    internal sealed class Sandbox : IDisposable {
        /// <summary>
        /// mfind.dll is expected in the test assembly's output folder.
        /// </summary>
        private static readonly String Program = Path.Combine(AppContext.BaseDirectory, "mfind.dll");

        /// <summary>
        /// Created once per Sandbox, with the prefix mfind- and a random suffix.
        /// </summary>
        public String Dir { get; } = Directory.CreateTempSubdirectory("mfind-").FullName;

        public String PathOf(String name) => Path.Combine(this.Dir, name);
        public void Write(String name, String text) => File.WriteAllText(this.PathOf(name), text);
        public void WriteBytes(String name, params Byte[] bytes) => File.WriteAllBytes(this.PathOf(name), bytes);
        public String Read(String name) => File.ReadAllText(this.PathOf(name));

        /// <summary>標準入力に input を与えて実行します。</summary>
        public (Int32 Code, String Out, String Err) Run(String input, params String[] args) =>
            this.Start(new ProcessStartInfo("dotnet", args.Prepend(Program)), input);

        /// <summary>終了コードと標準出力だけを返します。</summary>
        public (Int32 Code, String Out) Output(String input, params String[] args) {
            var (code, output, _) = this.Run(input, args);
            return (code, output);
        }

        /// <summary>util-linux の script で疑似端末を作り、keys をキー入力として実行します。</summary>
        public (Int32 Code, String Out, String Err) RunOnTerminal(String keys, params String[] args) {
            // Each argument is wrapped in single quotes because script -c passes the command to a
            // shell, which would otherwise split arguments on spaces or expand patterns such as
            // *.txt.
            String command = String.Join(" ", args.Prepend(Program).Prepend("dotnet").Select(a => "'" + a + "'"));
            // -q silences script's messages, -e returns the child's exit code, -c runs the
            // command, and /dev/null discards the recorded session.
            return this.Start(new ProcessStartInfo("script", new[] { "-qec", command, "/dev/null" }), keys);
        }

        private (Int32, String, String) Start(ProcessStartInfo psi, String input) {
            psi.WorkingDirectory = this.Dir;
            psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            // UTF-8 without a byte order mark keeps Japanese messages comparable and writes no
            // mark into standard input.
            psi.StandardInputEncoding = psi.StandardOutputEncoding = psi.StandardErrorEncoding = new UTF8Encoding(false);
            using var p = Process.Start(psi);
            // Both output streams are read before input is written and the process is awaited, so
            // a full pipe cannot block the child and hang the test.
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(input);
            // Closing standard input signals end of input to a program reading it to the end.
            p.StandardInput.Close();
            p.WaitForExit();
            return (p.ExitCode, output.Result, error.Result);
        }

        /// <summary>
        /// Deletes recursively, including files and subfolders the tests created.
        /// </summary>
        public void Dispose() => Directory.Delete(this.Dir, true);
    }
}
