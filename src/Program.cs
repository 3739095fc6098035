/*
 * Runs a command-line tool that searches text files or standard input with search/replace patterns
 * and can rewrite the changed files. Program's constructor parses the arguments into fields,
 * checks them, fixes the encodings, expands file names, loads extra patterns and builds the output
 * format, in that order. Each step records failures in exitCode instead of throwing. The instance
 * Main then stops on a recorded error, shows help, or runs DoSearch. DoSearch feeds each text,
 * whole or line by line, through SearchAndReplace and every Pattern in turn. Changed files are
 * truncated and rewritten through the same open stream, optionally after a byte copy to a backup.
 */
namespace Belravio.MFind
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;

	/// <summary>
	/// プログラムの処理を行う主クラスです。
	/// </summary>
	class Program
	{
		#region 定数

		/// <summary>/? オプションで表示するヘルプメッセージです。</summary>
		const string HelpMessage = "テキストファイルから文字列を検索し、置換します。\r\n"
			+ "\r\n"
			+ "mfind [オプション] /検索文字列/[置換文字列/][オプション] [ファイル名]\r\n"
			+ "\r\n"
			+ "  /B  ファイルを上書きする際に古いファイルのバックアップを残します\r\n"
			+ "  /C  置換する前に、置換するかどうか尋ねます\r\n"
			+ "  /M  行単位ではなくファイル単位で検索します\r\n"
			+ "  /N  ファイル名だけではなく行番号も表示します\r\n"
			+ "  /P  標準入力から検索/置換文字列を読み込みます\r\n"
			+ "  /Q  置換前後の文字列の対照表示をしません\r\n"
			+ "  /S  サブディレクトリも検索します\r\n"
			+ "  /V  検索結果を反転し、検索文字列に当てはまらないファイル/行を表示します\r\n"
			+ "  /W  置換結果をファイルに上書き保存します\r\n"
			+ "  /P:<ファイル名>  ファイルから検索/置換文字列を読み込みます\r\n"
			+ "\r\n"
			+ "  /E8  入力エンコーディングに UTF-8 を指定します\r\n"
			+ "  /EB  入力エンコーディングに UTF-16 ビッグエンディアンを指定します\r\n"
			+ "  /EL  入力エンコーディングに UTF-16 リトルエンディアンを指定します\r\n"
			+ "  /ES  入力エンコーディングに Shift_JIS を指定します\r\n"
			+ "  /EE  入力エンコーディングに EUC-JP を指定します\r\n"
			+ "  /EJ  入力エンコーディングに iso-2022-jp を指定します\r\n"
			+ "  /ED  入力エンコーディングにシステムのデフォルトエンコーディングを指定します\r\n"
			+ "  /E:<エンコーディング名>  入力エンコーディングを具体的な名前で指定します\r\n"
			+ "\r\n"
			+ "  /E... の代わりに /O... でコンソール出力のエンコーディングを、\r\n"
			+ "  /W... で上書き保存時のエンコーディングを指定します\r\n"
			+ "\r\n"
			+ "検索/置換文字列オプション:\r\n"
			+ "  g  最初に見つかった文字列だけではなく、当てはまる文字列全てを置換します\r\n"
			+ "  i  大文字と小文字を区別せずに検索します\r\n"
			+ "  l  検索/置換文字列を正規表現ではなく純粋な文字列として扱います\r\n"
			+ "  r  ファイル/行の先頭ではなく末尾から検索します\r\n"
			+ "  x  正規表現中の空白を無視し、# の後をコメントとみなします\r\n"
			+ "\r\n"
			+ "エンコーディングを指定しないと、システムのデフォルト設定を使用します\r\n"
			+ "ファイル名を指定しないか \"/\" を指定すると標準入力を読み込みます\r\n"
			+ "/W や /W8 オプションを指定しない場合、置換結果は保存されません\r\n"
			+ "正規表現は、.NET Framework で提供される正規表現の全ての機能が使えます";

		/// <summary>Shift_JIS を表すエンコーディング名です。</summary>
		const string ShiftJisEncoding = "Shift_JIS";
		/// <summary>EUC-JP を表すエンコーディング名です。</summary>
		const string EucJpEncoding = "EUC-JP";
		/// <summary>iso-2022-jp を表すエンコーディング名です。</summary>
		const string Iso2022JpEncoding = "iso-2022-jp";

		/// <summary>バックアップファイルにつける拡張子です。</summary>
		const string BackupFileExtension = ".old";

		/// <summary>標準入力を表すファイル名です。</summary>
		const string StdInFileName1 = "/", StdInFileName2 = "-";

		#endregion
		#region フィールド


		/// <summary>コマンドラインオプションの /? が指定されたかどうか</summary>
		bool printHelp;

		/// <summary>行単位ではなくファイル単位で検索置換を行うかどうか</summary>
		bool multiline;
		/// <summary>検索にヒットした行の行番号を表示するかどうか</summary>
		bool printLineNumber;
		/// <summary>サブディレクトリも検索するかどうか</summary>
		bool directoryRecursive;
		/// <summary>検索/置換結果をファイルに保存するかどうか</summary>
		bool writeFile;
		/// <summary>既存ファイルの上書き時にバックアップを残すかどうか</summary>
		bool backup;
		/// <summary>置換を確認するかどうか</summary>
		bool confirmReplace;
		/// <summary>置換結果を表示しないかどうか</summary>
		bool quietMode;
		/// <summary>検索結果を逆転するかどうか</summary>
		bool invertMatch;

		/// <summary>入力ファイルのエンコーディング</summary>
		Encoding inputEncoding;
		/// <summary>ファイル出力のエンコーディング</summary>
		Encoding fileOutputEncoding;
		/// <summary>コンソール出力のエンコーディング</summary>
		Encoding consoleOutputEncoding;

		/// <summary>検索/置換ペアのリスト</summary>
		List<Pattern> patterns = null;
		/// <summary>検索/置換文字列を含むファイルのファイル情報のリスト(パターンファイルリスト)</summary>
		List<FileInfo> patternFiles = null;
		/// <summary>検索/置換文字列を含むファイルのファイル名のリスト(パターンファイルリスト)</summary>
		List<string> patternFileNames = null;
		/// <summary>入力ファイルのファイル情報のリスト</summary>
		List<FileInfo> inputFiles = null;
		/// <summary>入力ファイルのファイル名のリスト</summary>
		List<string> inputFileNames = null;

		/// <summary>検索/置換文字列を標準入力から読み込むかどうか</summary>
		bool readPatternsFromStdIn = false;
		/// <summary>入力ファイルとして標準入力から読み込むかどうか</summary>
		bool readInputFromStdIn = false;

		/// <summary>検索結果の表示書式</summary>
		string resultFormat;
		/// <summary>カレントディレクトリの名前</summary>
		string currentDirectoryName;

		/// <summary>何かにヒットしたことあるかどうか</summary>
		bool matched;

		/// <summary>終了コード</summary>
		ExitCode exitCode;

		#endregion

		#region エントリポイント

		/// <summary>プログラムのエントリポイントです。</summary>
		/// <param name="args">プログラムのコマンドライン引数</param>
		/// <returns>プログラムの終了コード</returns>
		static int Main(string[] args)
		{
			// Registers the code-page provider so that Encoding.GetEncoding can return Shift_JIS,
			// EUC-JP and iso-2022-jp, which /ES, /EE, /EJ and /E:<name> may request; without it
			// those lookups fail and are reported as unsupported.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			try
			{
				// All parsing happens in the constructor and all searching in the instance Main.
				// Exceptions from either end up in the handlers below, and each handler prints a
				// message and falls through to the Error exit code.
				return new Program(args).Main();
			}
			catch (QuitException ex)
			{
				// QuitException is thrown by Confirm when the user presses Q or Escape at a
				// replacement prompt; its message is the only output here.
				Console.Error.WriteLine(ex.Message);
			}
			catch (OutOfMemoryException)
			{
				Console.Error.WriteLine("メモリ不足のため処理を中止します。");
			}
			catch (IOException ex)
			{
				Console.Error.WriteLine("データの入出力において予期しないエラーが発生しました: {0}", ex.Message);
			}
			catch (System.Security.SecurityException ex)
			{
				Console.Error.WriteLine("エラー: {0}", ex.Message);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("予想外のエラーが発生しました。バグの可能性があるので以下のメッセージを作者に報告してください。");
				// Reading the command line can itself throw, so it is guarded separately to make
				// sure the exception details below are still printed.
				try
				{
					Console.Error.WriteLine("コマンドライン引数: {0}", Environment.CommandLine);
				}
				catch { }
				Console.Error.WriteLine("発生した例外: {0}", ex);
			}
			return (int) ExitCode.Error;
		}

		#endregion
		#region コンストラクタ, Main メソッド

		/// <summary>
		/// Program クラスのインスタンスを初期化します。
		/// </summary>
		/// <param name="args">コマンドライン引数</param>
		Program(string[] args)
		{
			// A SecurityException leaves currentDirectoryName null, and GetShortName then shows
			// file names without shortening them.
			try { this.currentDirectoryName = Environment.CurrentDirectory; }
			catch (System.Security.SecurityException) { }
			if (this.currentDirectoryName != null)
			{
				string sep = Path.DirectorySeparatorChar.ToString();
				// A trailing separator is added so that stripping the prefix leaves a relative
				// name without a leading separator: a current directory of /home/u becomes
				// /home/u/, and /home/u/a/b.txt is then shown as a/b.txt.
				if (!this.currentDirectoryName.EndsWith(sep, StringComparison.Ordinal))
					this.currentDirectoryName += sep;
			}

			// With /? or no arguments at all, the rest of the setup is skipped, since Main only
			// prints help in that case.
			this.ParseArgs(args);
			if (!this.printHelp)
			{
				// The order matters. SetEncoding must run before pattern files are read with
				// inputEncoding, GetInputFileInfos sets the readInputFromStdIn flag that
				// GetPatternsFromStdIn checks for a conflict, and MakeResultFormat needs the final
				// file list.
				this.CheckOptions();
				this.SetEncoding();
				this.GetInputFileInfos();
				this.GetPatternsFromFiles();
				this.MakeResultFormat();
			}
		}

		#region コマンドライン引数解析

		/// <summary>コマンドライン引数の正規表現</summary>
		static readonly Regex PatternPattern = new Regex("^/(?!///)[^/]*/", RegexOptions.CultureInvariant);
		/// <summary>オプションの正規表現</summary>
		static readonly Regex SimpleOptionPattern = new Regex("^(?!w)[bcmnpqsvw]+$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

		/// <summary>
		/// コマンドライン引数を読み込みます。
		/// 検索/置換ペア、ファイル名、オプションが振り分けられます。
		/// </summary>
		/// <param name="args">コマンドライン引数</param>
		void ParseArgs(string[] args)
		{
			// Running with no arguments is treated the same as /?.
			if (args.Length == 0)
			{
				this.printHelp = true;
				return;
			}

			foreach (string arg in args)
			{
				// Once the file list has started, every remaining argument is a file name, even if
				// it looks like an option or a pattern.
				if (this.inputFileNames != null)
				{
					this.inputFileNames.Add(arg);
					continue;
				}
				// "--" or "/-" only starts the file list and is not itself added, so later
				// arguments such as "-x" are taken as names.
				if (arg == "--" || arg == "/-")
				{
					this.inputFileNames = new List<string>();
					continue;
				}
				// A pattern is tried first, so "/abc/" is never read as an option. Options are
				// parsed only until the first valid pattern; after that any other argument starts
				// the file list. Before a pattern, anything starting with / or - is consumed as an
				// option, even an invalid one, and only other text becomes the first file name.
				if (!this.TryParsePattern(arg) && (this.patterns != null || !this.TryParseOption(arg)))
				{
					this.inputFileNames = new List<string>();
					this.inputFileNames.Add(arg);
				}
			}
		}

		/// <summary>
		/// 与えられた引数をオプションとして読み取れるか試み、成功なら値を戻します。
		/// </summary>
		/// <param name="arg">読み込む引数</param>
		/// <returns>引数が / や - で始まるオプションのとき true、そうでないとき false</returns>
		bool TryParseOption(string arg)
		{
			if (!arg.StartsWith("/", StringComparison.Ordinal) && !arg.StartsWith("-", StringComparison.Ordinal))
				return false;  // 引数がオプションではなかった
			arg = arg.Substring(1);

			// Help switches are checked before anything else, so "/help" is not taken as an
			// encoding or a group of letter options.
			switch (arg.ToLowerInvariant())
			{
				case "?":
				case "h":
				case "help":
				case "-help":
					this.printHelp = true;
					return true;
			}

			// With two or more characters the first letter picks the kind. E, O and W pass the
			// remainder to GetEncoding, so "/E8" passes "8" and "/E:name" passes ":name". Because
			// these are checked first, a letter group starting with e, o or w never reaches
			// SimpleOptionPattern.
			if (arg.Length >= 2)
			{
				if (arg.StartsWith("e", StringComparison.OrdinalIgnoreCase))
					this.inputEncoding = this.GetEncoding(arg.Substring(1));
				else if (arg.StartsWith("o", StringComparison.OrdinalIgnoreCase))
					this.consoleOutputEncoding = this.GetEncoding(arg.Substring(1));
				else if (arg.StartsWith("w", StringComparison.OrdinalIgnoreCase))
				{
					// A W option with a valid encoding also turns on writing; if GetEncoding fails
					// it has already recorded the error, and writing stays as it was.
					this.fileOutputEncoding = this.GetEncoding(arg.Substring(1));
					if (this.fileOutputEncoding != null)
						this.writeFile = true;
				}
				else if (arg.StartsWith("p:", StringComparison.OrdinalIgnoreCase))
				{
					if (this.patternFileNames == null)
						this.patternFileNames = new List<string>();
					// The text after "p:" is kept as given; GetPatternFileInfos later resolves it
					// to files with the same search-pattern rules as input files.
					this.patternFileNames.Add(arg.Substring(2));
				}
				else if (SimpleOptionPattern.IsMatch(arg))
					foreach (var c in arg)
						this.ParseSingleCharOption(c);
				else
				{
					Console.Error.WriteLine("\"/{0}\" は不正なオプションです。", arg);
				}
				// Every argument that started with / or - counts as consumed, valid or not, so it
				// never becomes a file name.
				return true;
			}
			else if (arg.Length == 1)
			{
				// A single letter such as "/w" or "/p" goes straight to ParseSingleCharOption, so
				// "/p" without a colon means reading patterns from standard input.
				this.ParseSingleCharOption(arg[0]);
				return true;
			}

			// Reached for a bare "/" or "-" before any pattern, whose remainder is empty.
			Console.Error.WriteLine("\"/{0}\" は不正なオプションです。", arg);
			return true;
		}

		/// <summary>
		/// 1 文字のオプションを解析します。
		/// /Ex オプション (x は文字) は解析しません。
		/// </summary>
		/// <param name="c">解析するオプション文字</param>
		void ParseSingleCharOption(char c)
		{
			// Letters are compared case-insensitively, so /B and /b are the same. An unknown
			// letter is reported and sets the Error exit code, which makes Main stop before
			// searching.
			switch (char.ToLowerInvariant(c))
			{
				case 'b':
					this.backup = true;
					break;
				case 'c':
					this.confirmReplace = true;
					break;
				case 'm':
					this.multiline = true;
					break;
				case 'n':
					this.printLineNumber = true;
					break;
				case 'p':
					this.readPatternsFromStdIn = true;
					break;
				case 'q':
					this.quietMode = true;
					break;
				case 's':
					this.directoryRecursive = true;
					break;
				case 'v':
					this.invertMatch = true;
					break;
				case 'w':
					this.writeFile = true;
					break;
				default:
					Console.Error.WriteLine("\"/{0}\" は不正なオプションです。", c);
					this.exitCode = ExitCode.Error;
					break;
			}
		}

		/// <summary>
		/// エンコーディングを調べます。
		/// 不明な値が与えられたらエラー終了するようにします。
		/// </summary>
		/// <param name="encoding">エンコーディング名 (空でない必要有り)</param>
		/// <returns>与えられたエンコーディングに対応する Encoding オブジェクト</returns>
		Encoding GetEncoding(string encoding)
		{
			// The caller always passes at least one character, because only option texts of length
			// two or more reach here. A leading colon means a free-form name. It is first looked
			// up by name, and if that lookup is rejected and the text is all digits, it is retried
			// as a code page number.
			if (encoding[0] == ':')
			{
				encoding = encoding.Substring(1);
				try
				{
					return Encoding.GetEncoding(encoding);
				}
				catch (ArgumentException)
				{
					try
					{
						int codepage;
						if (int.TryParse(encoding, out codepage))
							return Encoding.GetEncoding(codepage);
					}
					catch (ArgumentException) { }
					catch (NotSupportedException) { }
				}
				// Both lookups failed; the error is recorded, and null tells the caller that no
				// encoding was set.
				this.EncodingNotSupported(encoding);
				return null;
			}

			Encoding e;
			switch (encoding.ToLowerInvariant())
			{
				// The cases ending in n build encodings without a byte order mark, and the others
				// include one. When used for output, /W8 therefore writes a mark at the start of
				// the rewritten file and /W8n does not.
				case "8":  return new UTF8Encoding(true);
				case "8n": return new UTF8Encoding(false);
				case "b":  return new UnicodeEncoding(true, true);
				case "bn": return new UnicodeEncoding(true, false);
				case "l":  return new UnicodeEncoding(false, true);
				case "ln": return new UnicodeEncoding(false, false);
				case "s":
					// If the runtime cannot supply this encoding, the failure is reported and null
					// is returned through e.
					try { e = Encoding.GetEncoding(ShiftJisEncoding); }
					catch (ArgumentException) { this.EncodingNotSupported(ShiftJisEncoding); e = null; }
					catch (NotSupportedException) { this.EncodingNotSupported(ShiftJisEncoding); e = null; }
					break;
				case "e":
					try { e = Encoding.GetEncoding(EucJpEncoding); }
					catch (ArgumentException) { this.EncodingNotSupported(EucJpEncoding); e = null; }
					catch (NotSupportedException) { this.EncodingNotSupported(EucJpEncoding); e = null; }
					break;
				case "j":
					try { e = Encoding.GetEncoding(Iso2022JpEncoding); }
					catch (ArgumentException) { this.EncodingNotSupported(Iso2022JpEncoding); e = null; }
					catch (NotSupportedException) { this.EncodingNotSupported(Iso2022JpEncoding); e = null; }
					break;
				case "d":
					return Encoding.Default;
				default:
					// An unknown code such as "/EX" lands here; the Error exit code makes Main
					// return before any search.
					Console.Error.WriteLine("エンコーディングの指定が正しくありません");
					this.exitCode = ExitCode.Error;
					return null;
			}
			return e;
		}

		/// <summary>
		/// 指定したエンコーディングが使用できないときのエラー表示を行います。
		/// </summary>
		/// <param name="encodingName">使用できないエンコーディングの名前</param>
		void EncodingNotSupported(string encodingName)
		{
			// Every failed lookup goes through here, so each one sets the Error exit code.
			Console.Error.WriteLine("エンコーディング \"{0}\" は使用できません。", encodingName);
			Console.Error.WriteLine("エンコーディングの名前が間違っているか、実行環境がこのエンコーディングに対応していません。");
			this.exitCode = ExitCode.Error;
		}

		/// <summary>
		/// 与えられた引数を検索/置換文字列として解析して this.patterns に追加します。
		/// </summary>
		/// <param name="arg">解析する引数</param>
		/// <returns><c>/aaa/bbb/</c> のような引数のときに <c>true</c> を、
		/// そうでないときに false を返します。</returns>
		bool TryParsePattern(string arg)
		{
			// PatternPattern needs a slash, a run of non-slash characters and a second slash at
			// the start. "/abc/def/g" and "/abc/" qualify, but options like "/b" or "/p:file" do
			// not.
			Match m = PatternPattern.Match(arg);
			if (!m.Success)
				return false;

			Pattern pattern;
			// The value of multiline is taken when this argument is read, so /M affects only the
			// patterns that come after it on the command line. Patterns from files and standard
			// input are built after all arguments and see the final value.
			try { pattern = new Pattern(arg, this.multiline); }
			catch (ArgumentException ex)
			{
				// A pattern that Pattern rejects still counts as a pattern argument, so it is not
				// reinterpreted as a file name; the error exit code stops the run later.
				Console.Error.WriteLine(ex.Message);
				this.exitCode = ExitCode.Error;
				return true;
			}

			// patterns stays null until the first valid pattern, and ParseArgs uses that to switch
			// from reading options to reading file names.
			if (this.patterns == null)
				this.patterns = new List<Pattern>();
			this.patterns.Add(pattern);
			return true;
		}

		/// <summary>オプションの指定が正しいかをチェックします。</summary>
		void CheckOptions()
		{
			// 間違ったオプションの指定だったら、警告を出します。

			if (this.printLineNumber && this.multiline)
				// ファイル単位検索、行番号表示は同時に使用不可です。
				Console.Error.WriteLine("注意: オプション /N は /M と同時に指定しても意味がありません。");
			// Like the /N and /M check above, this only warns, and the run goes on.
			if (this.backup && !this.writeFile)
				// バックアップは保存しないから使われないです。
				Console.Error.WriteLine("注意: オプション /B は /W と組合わせて指定しないと意味がありません。");
			// /C needs the comparison output that /Q suppresses. In quiet mode the confirmer
			// returns true before it ever prompts, so the combination is an error.
			if (this.confirmReplace && this.quietMode)
			{
				// /C と /Q は同時には使用不可です。
				Console.Error.WriteLine("オプション /C と /Q は同時には使えません。");
				this.exitCode = ExitCode.Error;
			}
			if (this.patterns == null && this.patternFileNames == null && !this.readPatternsFromStdIn)
			{
				// 何をやっているのか分かりません。
				Console.Error.WriteLine("検索/置換文字列が一つも指定されていません。");
				this.exitCode = ExitCode.Error;
			}

			// Reading KeyAvailable throws InvalidOperationException when standard input is
			// redirected. That is used here to detect that no interactive Y/N prompt is possible.
			// The value itself is ignored; the discard only forces the property read.
			try { _ = Console.KeyAvailable; }
			catch (InvalidOperationException)
			{
				// コンソールが入力可能でないので対話的に確認できない
				if (this.confirmReplace)
				{
					// Turning /C off here, instead of failing, lets piped input still be searched
					// and replaced without prompts.
					Console.Error.WriteLine("標準入力がコンソールからの入力ではないため置換の確認を行うことができません。");
					Console.Error.WriteLine("/C オプションは無視されます。");
					this.confirmReplace = false;
				}
			}
		}

		/// <summary>ファイルのエンコーディングを設定します。</summary>
		void SetEncoding()
		{
			// エンコーディングが明示して指定されていなかったらデフォルトのエンコーディングにします
			if (this.inputEncoding == null)
				this.inputEncoding = Encoding.Default;
			// Without /W<encoding>, rewritten files use the same encoding they were read with.
			if (this.fileOutputEncoding == null)
				this.fileOutputEncoding = this.inputEncoding;

			// コンソールエンコーディングの設定
			if (this.consoleOutputEncoding != null)
				try { Console.OutputEncoding = this.consoleOutputEncoding; }
				catch (IOException ex) { Console.Error.WriteLine("コンソール出力のエンコーディングを設定する際にエラーが発生しました: {0}", ex.Message); }
				catch (System.Security.SecurityException ex) { Console.Error.WriteLine("コンソール出力のエンコーディングを設定する際にエラーが発生しました: {0}", ex.Message); }
				catch (PlatformNotSupportedException) { Console.Error.WriteLine("この OS/実行環境ではコンソール出力のエンコーディングを変更することはできません"); }
		}

		#endregion コマンドライン引数解析
		#region ファイルのオープン

		/// <summary>
		/// this.inputFiles に入力ファイルの FileInfo 情報を格納します。
		/// this.inputFileNames が null または空だったら Console.In から読むようにします。
		/// </summary>
		void GetInputFileInfos()
		{
			// inputFiles is always created, even when empty, because DoSearch and MakeResultFormat
			// use it without a null check.
			this.inputFiles = new List<FileInfo>();
			if (this.inputFileNames == null || this.inputFileNames.Count == 0)
			{
				// No file names at all means reading standard input.
				this.readInputFromStdIn = true;
				return;
			}

			GetFileInfos(this.inputFileNames, this.inputFiles);
		}

		/// <summary>
		/// this.patternFiles にパターンファイルの FileInfo 情報を格納します。
		/// </summary>
		void GetPatternFileInfos()
		{
			this.patternFiles = new List<FileInfo>();
			if (this.patternFileNames == null || this.patternFileNames.Count == 0)
				return;

			GetFileInfos(this.patternFileNames, this.patternFiles);
		}

		/// <summary>
		/// ファイル名のリストから FileInfo の情報へ変換します。
		/// </summary>
		/// <param name="fileNames">ファイル名のリスト</param>
		/// <param name="fileInfoList">対応する FileInfo の情報を格納するリスト</param>
		void GetFileInfos(List<string> fileNames, List<FileInfo> fileInfoList)
		{
			// Each name is used as a search pattern under the current directory, so wildcards such
			// as *.txt expand. With /S, matching files in every subdirectory are included too.
			SearchOption option = this.directoryRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
			var current = new DirectoryInfo(".");

			FileInfo[] foundFiles;
			foreach (string fileName in fileNames)
			{
				// "/" and "-" in the list mean standard input. They can appear among real files,
				// and standard input is then searched after the files.
				if (fileName == StdInFileName1 || fileName == StdInFileName2)
				{
					this.readInputFromStdIn = true;
					continue;
				}

				try
				{
					try
					{
						// An empty result does not set an error code: a missing file or a
						// directory is only reported, and the remaining names are still processed.
						foundFiles = current.GetFiles(fileName, option);
						if (foundFiles.Length > 0)
							fileInfoList.AddRange(foundFiles);
						else if (Directory.Exists(fileName))
							Console.Error.WriteLine("\"{0}\" はファイルではなくディレクトリです。", fileName);
						else
							Console.Error.WriteLine("ファイル \"{0}\" は存在しません。", fileName);
					}
					catch (ArgumentException ex)
					{
						// GetFiles rejects some names as search patterns; such a name is still
						// accepted when it names an existing file directly.
						if (File.Exists(fileName))
							fileInfoList.Add(new FileInfo(fileName));
						else
						{
							Console.Error.WriteLine("ファイル名エラー: \"{1}\": {0}", ex.Message, fileName);
							this.exitCode = ExitCode.Error;
						}
					}
				}
				catch (DirectoryNotFoundException)
				{
					// A vanished current directory would fail for every remaining name, so the
					// loop stops here.
					Console.Error.WriteLine("ディレクトリエラー: カレントディレクトリが消滅しています。");
					this.exitCode = ExitCode.Error;
					break;
				}
				catch (System.Security.SecurityException ex)
				{
					Console.Error.WriteLine("\"{1}\" に対するアクセス権エラー: {0}", ex.Message, fileName);
					this.exitCode = ExitCode.Error;
				}
				catch (UnauthorizedAccessException ex)
				{
					Console.Error.WriteLine("\"{1}\" に対するアクセス権エラー: {0}", ex.Message, fileName);
					this.exitCode = ExitCode.Error;
				}
			}
		}

		/// <summary>this.patternFiles から this.patterns にパターンを読み込みます。</summary>
		void GetPatternsFromFiles()
		{
			// Pattern file names are resolved here, after all options are known, so /S also
			// applies to them.
			GetPatternFileInfos();

			var list = new List<Pattern>();
			foreach (var file in this.patternFiles)
				this.GetPatternsFromFile(file, list);
			// Standard-input patterns are read after those from files and so follow them in the
			// list.
			if (this.readPatternsFromStdIn)
				this.GetPatternsFromStdIn(list);

			if (list.Count > 0)
			{
				if (this.patterns == null)
					this.patterns = new List<Pattern>();
				// Inserting at index 0 puts the patterns from files and standard input ahead of
				// those from the command line. SearchAndReplace applies patterns to the same text
				// in list order, so this order decides which replacement sees which text.
				this.patterns.InsertRange(0, list);
			}
		}

		/// <summary>
		/// パターンファイルからパターンを読み込みます。
		/// </summary>
		/// <param name="fileInfo">パターンファイル</param>
		/// <param name="patterns">パターンを追加するリスト</param>
		void GetPatternsFromFile(FileInfo fileInfo, List<Pattern> patterns)
		{
			string fileName = fileInfo.FullName;
			string[] lines;
			// Pattern files are decoded with the input encoding, so /E also governs them; by now
			// SetEncoding has replaced a null with the default.
			try { lines = File.ReadAllLines(fileName, this.inputEncoding); }
			catch (ArgumentException)
			{
				Console.Error.WriteLine("ファイル \"{0}\" を開けません。ファイル名が不正です。", fileName);
				this.exitCode = ExitCode.Error;
				return;
			}
			catch (System.Security.SecurityException ex)
			{
				Console.Error.WriteLine("ファイル \"{1}\" を開けません: {0}", ex.Message, fileName);
				this.exitCode = ExitCode.Error;
				return;
			}
			catch (UnauthorizedAccessException ex)
			{
				Console.Error.WriteLine("ファイル \"{1}\" を開けません: {0}", ex.Message, fileName);
				this.exitCode = ExitCode.Error;
				return;
			}
			catch (IOException ex)
			{
				Console.Error.WriteLine("ファイル \"{1}\" を開けません: {0}", ex.Message, fileName);
				this.exitCode = ExitCode.Error;
				return;
			}

			Pattern p;
			foreach (string line in lines)
			{
				// Blank lines are skipped; every other line is passed to Pattern just as a
				// command-line pattern argument would be.
				if (line == string.Empty)
					continue;
				try { p = new Pattern(line, this.multiline); }
				catch (ArgumentException ex)
				{
					Console.Error.WriteLine(ex.Message);
					this.exitCode = ExitCode.Error;
					continue;
				}
				patterns.Add(p);
			}
		}

		/// <summary>
		/// 標準入力からパターンを読み込みます。
		/// </summary>
		/// <param name="patterns">パターンを追加するリスト</param>
		void GetPatternsFromStdIn(List<Pattern> patterns)
		{
			// Standard input cannot supply both the patterns and the text to search, so asking for
			// both is an error.
			if (this.readInputFromStdIn && this.readPatternsFromStdIn)
			{
				Console.Error.WriteLine("オプション /P は標準入力からのデータ読み込みの指定とは同時に使用できません。");
				this.exitCode = ExitCode.Error;
			}
			// Any error recorded earlier, including during option parsing, skips this read, and no
			// input is consumed.
			if (this.exitCode == ExitCode.Error)
				return;

			try
			{
				string line;
				Pattern p;
				while ((line = Console.ReadLine()) != null)
				{
					// An empty line ends the pattern list here, whereas pattern files skip blank
					// lines and go on.
					if (line == string.Empty)
						break;
					try { p = new Pattern(line, this.multiline); }
					catch (ArgumentException ex)
					{
						Console.Error.WriteLine(ex.Message);
						// A rejected line is reported and skipped without setting the Error exit
						// code.
						continue;
					}
					patterns.Add(p);
				}
			}
			catch (IOException ex)
			{
				Console.Error.WriteLine("標準入力から読み込めません: {0}", ex.Message);
				this.exitCode = ExitCode.Error;
			}
			catch (ArgumentOutOfRangeException)
			{
				// なんでこの例外が出るのか分からない
				Console.Error.WriteLine("標準入力から読み込んだ内容が多すぎて処理できません。");
				this.exitCode = ExitCode.Error;
			}
		}

		#endregion ファイルのオープン

		#region 検索

		/// <summary>検索時の出力形式を決めます。</summary>
		void MakeResultFormat()
		{
			// Format arguments are {0} for the text, {1} for the file name and {2} for the line
			// number. In whole-file mode only the name of a matching file is printed.
			if (this.multiline)
				// ファイル単位検索ではシンプルです
				this.resultFormat = "{1}";
			else
			{
				// 行単位検索
				var b = new StringBuilder();
				// File names are shown when sources must be told apart: with /S, with more than
				// one file, or when standard input is searched alongside at least one file. With
				// /S and /N the format becomes "{1}:{2}: {0}", printing "a.txt:12: text"; a single
				// file without /N gives just "{0}".
				if (this.directoryRecursive || this.inputFiles.Count > 1
						|| this.readInputFromStdIn && this.inputFiles.Count > 0)
					// ファイル名を表示する場合
					b.Append("{1}:");
				if (this.printLineNumber)
					// 行番号を表示する場合
					b.Append("{2}:");
				if (b.Length > 0)
					// 位置情報が一つでも指定されていたらスペースを入れます
					b.Append(" ");
				b.Append("{0}");
				this.resultFormat = b.ToString();
			}
		}

		/// <summary>
		/// メインメソッドです。
		/// this.patterns に格納されているパターンを使用して this.inputFiles に格納されているファイルを検索置換します。
		/// </summary>
		/// <returns>終了コード</returns>
		int Main()
		{
			// Errors recorded during setup win over everything else, including /?.
			if (this.exitCode == ExitCode.Error)
				return (int) this.exitCode;

			if (this.printHelp)
			{
				PrintHelp();
				return (int) ExitCode.Success;
			}

			// Checked again here because pattern files or standard input may have yielded no valid
			// pattern.
			if (this.patterns == null || this.patterns.Count == 0)
			{
				Console.Error.WriteLine("検索/置換文字列が一つもありません。");
				return (int) ExitCode.Error;
			}
			if (!this.writeFile)
			{
				// print information if neglecting replacement
				if (this.patterns.Exists(pattern => pattern.HasReplacement))
					Console.Error.WriteLine("注意: 置換結果をファイルに保存するには、/W オプションを指定してください。");
			}

			DoSearch();
			// Exit codes: Error takes precedence, then NotFound when nothing was printed,
			// otherwise Success. In Main, Error is returned for fatal failures.
			if (this.exitCode == ExitCode.Success && !this.matched)
				this.exitCode = ExitCode.NotFound;
			return (int) this.exitCode;
		}

		/// <summary>ヘルプメッセージを表示する。</summary>
		static void PrintHelp()
		{
			// The version shown comes from the assembly's metadata.
			Console.WriteLine("mfind {0} - (C) 2006-2010 belravio", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
			Console.WriteLine(HelpMessage);
		}

		/// <summary>ファイルのファイル名 (情報) からカレントディレクトリを除いた名前を得ます。</summary>
		/// <param name="file">カレントディレクトリを除いたファイル名を取得するファイル</param>
		/// <returns>短いファイル名</returns>
		string GetShortName(FileInfo file)
		{
			string name = file.FullName;
			// Only paths under the current directory are shortened; other paths use the FileInfo's
			// own string form.
			if (this.currentDirectoryName != null && name.StartsWith(this.currentDirectoryName, StringComparison.Ordinal))
				return name.Substring(this.currentDirectoryName.Length);
			else
				return file.ToString();
		}

		/// <summary>検索を実行。</summary>
		void DoSearch()
		{
			// Files are searched in the order they were collected, and standard input last.
			foreach (FileInfo file in this.inputFiles)
				this.SearchFile(file);
			if (this.readInputFromStdIn)
				this.SearchStdIn();
		}

		/// <summary>
		/// 指定したファイルを検索置換します。
		/// </summary>
		/// <param name="file">検索するファイル</param>
		void SearchFile(FileInfo file)
		{
			string fileName = GetShortName(file);
			// The stream stays open for the whole method. With /W it was opened read-write without
			// sharing, and the same handle is later truncated and rewritten. A null means OpenFile
			// has already reported the problem.
			using (var stream = OpenFile(file, fileName))
			{
				if (stream == null)
					return;
				// The reader is not disposed, since disposing a StreamReader closes the stream
				// that CreateWriter still needs; the using block closes it at the end.
				var reader = new StreamReader(stream, this.inputEncoding);
				if (this.multiline)
				{
					// ファイルを一括で処理する場合
					string text = reader.ReadToEnd();
					// Whole-file mode passes line number 0.
					var changed = SearchAndReplace(ref text, fileName, 0);
					if (changed && this.writeFile)
					{
						// The writer is flushed but not disposed, for the same reason as the
						// reader. Without the flush, the buffered text would never reach the file
						// before the using block closes the stream.
						var writer = CreateWriter(stream, file, fileName);
						if (writer != null)
						{
							writer.Write(text);
							writer.Flush();
						}
					}
				}
				else
				{
					// 一つずつ行を処理する場合
					string[] lines = ReadAllLines(reader);

					// Every line is processed even after a change. changed collects whether any
					// line's text differed, and line numbers start at 1.
					bool changed = false;
					for (int i = 0; i < lines.Length; i++)
					{
						// 検索/置換を行います
						changed |= SearchAndReplace(ref lines[i], fileName, i + 1);
					}
					// Lines are written back with WriteLine, so each one, including the last, ends
					// in the writer's default line terminator.
					if (changed && this.writeFile)
					{
						// 置換が行われ、書込みの必要がある場合

						var writer = CreateWriter(stream, file, fileName);
						if (writer != null)
						{
							foreach (string line in lines)
								writer.WriteLine(line);
							writer.Flush();
						}
					}
				}
			}
		}

		/// <summary>ファイルを開きます。</summary>
		FileStream OpenFile(FileInfo file, string fileName)
		{
			try
			{
				if (this.writeFile)
				{
					// 置換をファイルに保存するならば書き込み可能モードでのオープンを試行します。
					try
					{
						// FileShare.None keeps other processes from opening the file while it may
						// be rewritten.
						return file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
					}
					catch (System.Security.SecurityException) { }
					catch (UnauthorizedAccessException) { }
					catch (IOException) { }
					// 失敗したら大人しく読み込み専用モードに移行します
				}
				// 読み込み専用モードで開きます
				try
				{
					// Reached when /W is off or the read-write open failed. A read-only stream
					// later makes CreateWriter refuse to write, and that is where the problem is
					// reported.
					return file.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
				}
				catch (System.Security.SecurityException ex)
				{
					Console.Error.WriteLine("ファイル \"{1}\" を開けません: {0}", ex.Message, fileName);
					this.exitCode = ExitCode.Error;
				}
				catch (UnauthorizedAccessException ex)
				{
					Console.Error.WriteLine("ファイル \"{1}\" を開けません: {0}", ex.Message, fileName);
					this.exitCode = ExitCode.Error;
				}
				catch (IOException ex)
				{
					Console.Error.WriteLine("ファイル \"{1}\" を開けません: {0}", ex.Message, fileName);
					this.exitCode = ExitCode.Error;
				}
			}
			catch (ArgumentException)
			{
				// Thrown for a malformed path by either Open call.
				Console.Error.WriteLine("ファイル \"{0}\" を開けません。ファイル名が不正です。", fileName);
				this.exitCode = ExitCode.Error;
			}
			return null;
		}

		/// <summary>
		/// 内容全てを行の配列として読み込みます。
		/// </summary>
		/// <param name="reader">ファイルストリームをラップした StreamReader</param>
		/// <returns>読み込んだ行の配列</returns>
		string[] ReadAllLines(TextReader reader)
		{
			// Reads through the given reader rather than reopening the file, so the file's
			// already-open stream is reused.
			var lines = new List<string>();
			string line;
			while ((line = reader.ReadLine()) != null)
				lines.Add(line);
			return lines.ToArray();
		}

		/// <summary>書き込み用の StreamWriter を作成と初期化を行います。</summary>
		StreamWriter CreateWriter(FileStream stream, FileInfo file, string fileName)
		{
			// A read-only stream from OpenFile's fallback ends here. The message tells a read-only
			// file apart from other causes, and both cases set the Error exit code.
			if (!stream.CanSeek || !stream.CanWrite)
				Console.Error.WriteLine(
						file.IsReadOnly ? "\"{0}\" は読み取り専用なので、置換結果を書き込めません。"
						                : "何らかの原因で \"{0}\" に置換結果を書き込めません。",
						fileName);
			else if (!this.backup || BackUp(stream, file))
			{
				// 全ての文字を削除します
				stream.SetLength(0);
				// The SetLength(0) call above also moves Position back to 0, after the read and
				// the backup copy had left it at the end, so the writer starts at the beginning.
				// The writer uses the output encoding, which defaults to the input encoding.
				return new StreamWriter(stream, this.fileOutputEncoding);
			}
			// Reached for an unwritable stream or a failed backup; the file is left as it was.
			this.exitCode = ExitCode.Error;
			return null;
		}

		/// <summary>ファイルのバックアップを作ります。</summary>
		/// <param name="stream">元ファイルのファイルストリーム
		/// (stream.CanSeek == true, stream.CanWrite == true)</param>
		/// <param name="file">バックアップするファイル</param>
		/// <returns>成功なら true、失敗なら false</returns>
		bool BackUp(FileStream stream, FileInfo file)
		{
			// The backup sits next to the file with .old appended, so /d/a.txt is copied to
			// /d/a.txt.old, replacing any earlier backup.
			string backupFileName = file.FullName + BackupFileExtension;
			FileStream backupStream;
			try
			{
				backupStream = File.Open(backupFileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
			}
			catch (PathTooLongException)
			{
				// PathTooLongException derives from IOException and must be caught first; in the
				// other order this message would never appear.
				Console.Error.WriteLine("ファイルパスが長すぎるためバックアップファイルを作成できません: {0}", backupFileName);
				this.exitCode = ExitCode.Error;
				return false;
			}
			catch (IOException ex)
			{
				Console.Error.WriteLine("バックアップファイル \"{1}\" を作成できません: {0}", ex.Message, backupFileName);
				this.exitCode = ExitCode.Error;
				return false;
			}
			catch (UnauthorizedAccessException ex)
			{
				// A read-only backup file that already exists gets its own message.
				if (new FileInfo(backupFileName).IsReadOnly)
					Console.Error.WriteLine("\"{0}\" のバックアップを保存できません。読み取り専用ファイルが既に存在します。", file);
				else
					Console.Error.WriteLine("必要なアクセス権限がないため、バックアップファイル \"{1}\" を作成できません: {0}", ex.Message, backupFileName);
				this.exitCode = ExitCode.Error;
				return false;
			}
			try
			{
				using (backupStream)
				{
					byte[] buffer = new byte[4096];
					// Position is reset because the reader has consumed the stream. The backup is
					// truncated because OpenOrCreate keeps the bytes of an older, longer backup.
					// Bytes are copied in 4096-byte chunks until Read returns 0, so the backup
					// matches the file as stored, not the decoded text.
					stream.Position = 0;
					backupStream.SetLength(0);
					int readCount;
					while ((readCount = stream.Read(buffer, 0, buffer.Length)) > 0)
						backupStream.Write(buffer, 0, readCount);
				}
				// Once the copy succeeds, the caller goes on to truncate the original.
				return true;
			}
			catch (IOException ex)
			{
				Console.Error.WriteLine("バックアップファイル \"{1}\" を作成できません: {0}", ex.Message, backupFileName);
				this.exitCode = ExitCode.Error;
				return false;
			}
		}

		/// <summary>標準入力からの読み込みを検索置換します。</summary>
		void SearchStdIn()
		{
			try
			{
				string text;
				if (this.multiline)
				{
					// For standard input the replacement result is only printed, never written
					// anywhere.
					text = Console.In.ReadToEnd();
					SearchAndReplace(ref text, "-", 0);
					// writeFile オプションは効きません
				}
				else
				{
					// Line numbers for standard input start at 1, as for files, and the source is
					// shown as "-".
					int lineNumber = 0;
					while ((text = Console.ReadLine()) != null)
						SearchAndReplace(ref text, "-", ++lineNumber);
				}

			}
			catch (IOException ex)
			{
				Console.Error.WriteLine("標準入力から読み込めません: {0}", ex.Message);
				this.exitCode = ExitCode.Error;
			}
			catch (ArgumentOutOfRangeException)
			{
				// なんでこの例外が出るのか分からない
				Console.Error.WriteLine("標準入力から読み込んだ内容が多すぎて処理できません。");
				this.exitCode = ExitCode.Error;
			}
		}

		/// <summary>
		/// 文字列に対して、検索/置換文字列の配列を読み込んで検索/置換を行います。
		/// 検索文字列がなかったときにも検索/置換を行います。
		/// </summary>
		/// <param name="text">検索/置換する文字列</param>
		/// <param name="fileName">検索しているファイルの名前、
		/// 標準入力なら "-"</param>
		/// <param name="lineNumber">文字列の行位置 (ファイル単位検索の時は 0)</param>
		/// <returns>置換で文字列が変わったら true、
		/// そうでなければ false を返します</returns>
		bool SearchAndReplace(ref string text, string fileName, int lineNumber)
		{
			string original = text;
			bool changed = false;
			bool compared = false;
			// confirmer is handed to Pattern.SearchAndReplace. When called with the old and new
			// text, it prints both with control characters escaped and returns whether the
			// replacement should be applied. In quiet mode it approves without printing; with /C
			// it asks through Confirm.
			Pattern.Confirmer confirmer = (old, @new) =>
				{
					if (this.quietMode)
						return true;

					// The comparison header uses "{1}: {0}" in whole-file mode, because
					// resultFormat there has no {0} and would hide the old text.
					string result = this.multiline ? "{1}: {0}" : this.resultFormat;
					old = EscapeControls(old);
					@new = EscapeControls(@new);
					Console.WriteLine(result, old, fileName, lineNumber);
					Console.WriteLine("===> {0}", @new);
					// compared records that a comparison was printed, so a blank line can separate
					// it from the next output.
					compared = true;

					return !this.confirmReplace || Confirm();
				};
			foreach (Pattern pattern in this.patterns)
			{
				// The |= operator does not short-circuit, so every pattern is applied even after
				// an earlier one has matched. Replacements therefore build on each other in list
				// order.
				if (!pattern.HasReplacement)
					changed |= pattern.Search(text);
				else
					changed |= pattern.SearchAndReplace(ref text, confirmer, this.multiline);
			}

			// Output happens when there was a hit and /V is off, or no hit and /V is on: with /V
			// and no hit, false != true prints it. The printed text is the state after all
			// replacements.
			if (changed != this.invertMatch)
			{
				Console.WriteLine(this.resultFormat, EscapeControls(text), fileName, lineNumber);
				// matched later decides whether Main reports NotFound.
				this.matched = true;
			}

			if (compared)
				Console.WriteLine();
			// A hit alone is not a change: the file is rewritten only when the text differs.
			return text != original;
		}

		/// <summary>制御文字を表示できるように文字列をエスケープします。</summary>
		/// <param name="s">文字列</param>
		/// <returns>制御文字をエスケープした文字列</returns>
		string EscapeControls(string s)
		{
			// Each control character except tab is shown in caret notation by adding 0x40:
			// carriage return (0x0D) becomes ^M, NUL becomes ^@ and 0x1B becomes ^[.
			// ControlCharPattern uses .NET character-class subtraction to leave tab out.
			return ControlCharPattern.Replace(s, m =>
				{
					char c = m.Value[0];
					return "^" + (char) (c + '@');
				});
		}
		/// <summary>制御文字を表わす正規表現</summary>
		static readonly Regex ControlCharPattern = new Regex(@"[\0-\u001F-[\t]]", RegexOptions.CultureInvariant);

		/// <summary>置換をするかどうか確認する</summary>
		/// <returns>置換するなら true</returns>
		bool Confirm()
		{
			// Only Y, N, Q and Escape are acted on; other keys are read without echo and ignored
			// while the loop waits for the next key.
			Console.Write("置換しますか? (Y/N) ");
			while (true)
				switch (Console.ReadKey(true).Key)
				{
					case ConsoleKey.Y:
						Console.WriteLine("Yes");
						return true;
					case ConsoleKey.N:
						Console.WriteLine("No");
						return false;
					case ConsoleKey.Q:
					case ConsoleKey.Escape:
						Console.WriteLine();
						// Quitting throws to the static Main, which prints this message and exits
						// with Error; files already rewritten before this point stay changed.
						throw new QuitException("置換処理は中止されました。");
				}
		}

		#endregion 検索
		#endregion コンストラクタ, Main メソッド
	}
}
