/*
 * Turns one delimiter-separated argument such as "/abc/def/gi" into a compiled search Regex, an
 * optional replacement and a global flag. The constructor guesses literal mode from trailing
 * letters, splits the argument with a static parsing regex, maps option letters to RegexOptions,
 * then escapes the search text or decodes replacement escapes. Search only tests for a match;
 * SearchAndReplace replaces the first or every match, asking a Confirmer before each one.
 */
using System;
using System.Text.RegularExpressions;

namespace Belravio.MFind {

    /// <summary>
    /// 検索/置換パターン。
    /// </summary>
    internal class Pattern {

        #region Constants

        /// <summary>
        /// リテラル指定ではないパターン指定のパース用正規表現。
        /// </summary>
        private const String NonliteralPatternSrc =
@"^
((?!\\).)(?<input>(?>(?:\\.|(?!\1).)*))\1
(?:(?<repl>(?>(?:\\.|(?!\1).)*))\1)?
(?<opt>(?:(?!\1).)*)
$";

        /// <summary>
        /// リテラル指定のパターン指定のパース用正規表現。
        /// </summary>
        private const String LiteralPatternSrc =
@"^
(.)(?<input>(?>(?:(?!\1).)*))\1
(?:(?<repl>(?>(?:(?!\1).)*))\1)?
(?<opt>(?:(?!\1).)*)
$";

        /// <summary>
        /// 置換文字列でバックスラッシュに続くエスケープシーケンスを解析。
        /// </summary>
        private const String BackslashEscapeSrc =
@"\\(
(?<octal>[0-7]{1,3})|
x(?<hex2>[0-9a-fA-F]{2})|
c(?<ctrl>.)|
u(?<hex4>[0-9a-fA-F]{4})|
.)";

        #endregion

        #region Fields

        private readonly Regex input;
        /// <summary>
        /// Null for a pure search; otherwise Regex substitution syntax, with a literal dollar
        /// stored as "$$".
        /// </summary>
        private readonly String replacement;
        private readonly Boolean global;

        #endregion

        #region Fields (static)

        /// <summary>
        /// NonliteralPattern takes any non-backslash first character as the delimiter and lets
        /// backslash pairs hide it, so "/a\/b/c/g" gives input "a\/b", replacement "c" and options
        /// "g". LiteralPattern accepts any delimiter but has no escaping, so the delimiter cannot
        /// appear inside a part.
        /// </summary>
        private static readonly Regex LOptionChecker, NonliteralPattern, LiteralPattern, BackslashEscape;

        #endregion

        #region Properties

        public Regex Input {
            get { return this.input; }
        }
        public Boolean HasReplacement {
            get { return this.replacement != null; }
        }
        public String Replacement {
            get { return this.replacement; }
        }
        public Boolean Global {
            get { return this.global; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// 文字列からパターンを作ります。
        /// </summary>
        /// <param name="arg">検索/置換パターン文字列 (例: "/abc/def/gi")</param>
        /// <param name="multiline">マルチラインか</param>
        /// <exception cref="ArgumentException">パターンの書式に誤りがある場合</exception>
        public Pattern(String arg, Boolean multiline) {
            if (arg == null)
                throw new ArgumentNullException("arg");

            // 区切り文字の前に l オプションがあったら、リテラル指定と判断する
            Boolean literal = LOptionChecker.IsMatch(arg);

            // パターン解析
            Match m = (literal ? LiteralPattern : NonliteralPattern).Match(arg);
            // Fails when the closing delimiter is missing, as in "/abc", or when the options
            // contain the delimiter.
            if (!m.Success)
                throw new ArgumentException(String.Format("検索/置換文字列の書式が正しくありません: {0}", arg));
            Group input = m.Groups["input"];
            Group repl = m.Groups["repl"];
            Group opt = m.Groups["opt"];

            // オプション解析
            Boolean ignoreCase = false;
            Boolean literalUsed = false;
            Boolean rightToLeft = false;
            Boolean extended = false;
            // Letters are case-insensitive and may repeat; any other character, such as a digit,
            // rejects the argument.
            foreach (Char c in opt.Value) {
                switch (Char.ToLowerInvariant(c)) {
                    case 'g': this.global = true; break;
                    case 'i': ignoreCase = true; break;
                    case 'l': literalUsed = true; break;
                    case 'r': rightToLeft = true; break;
                    case 'x': extended = true; break;
                    default: throw new ArgumentException(String.Format("\"{1}\" の \"{0}\" は不正なオプションです。", c, m.Value));
                }
            }
            // The trailing-letter guess must agree with the parsed options: "xaxlx" is guessed
            // literal, yet it parses as input "a", replacement "l" and no options, so it is
            // rejected.
            if (literal != literalUsed)
                throw new ArgumentException(String.Format("検索/置換文字列の書式が正しくありません: {0}", arg));
            // Multiline adds Singleline as well, so ^ and $ match at line breaks and a dot also
            // matches a newline.
            RegexOptions options = RegexOptions.Compiled | RegexOptions.CultureInvariant;
            if (multiline)
                options |= RegexOptions.Multiline | RegexOptions.Singleline;
            if (ignoreCase)
                options |= RegexOptions.IgnoreCase;
            if (rightToLeft)
                options |= RegexOptions.RightToLeft;
            if (extended)
                options |= RegexOptions.IgnorePatternWhitespace;

            String source = input.Value;
            if (literalUsed)
                source = Regex.Escape(source);
            // A syntax error from the Regex constructor is rethrown with a prefixed message, still
            // as ArgumentException.
            try {
                this.input = new Regex(source, options);
            } catch (ArgumentException ex) {
                String msg = String.Format("不正な正規表現: {0}", ex.Message);
                throw new ArgumentException(msg, ex);
            }

            // A present but empty replacement, as in "/a//", still deletes matches, while "/a/" is
            // search-only. Literal mode only doubles "$", so substitution emits it verbatim.
            if (repl.Success)  // ただの検索ではなく置換
                this.replacement = literalUsed ?
                    repl.Value.Replace("$", "$$") :
                    this.ParseReplacementEscapes(repl.Value);
            else
                this.replacement = null;
        }

        /// <summary>置換文字列内のエスケープシーケンスを解析します。</summary>
        private String ParseReplacementEscapes(String repl) {
            // An escape that yields "$" (such as "\$" or "\x24") stands for a literal dollar sign,
            // so it is doubled before the regex substitution sees it.
            return BackslashEscape.Replace(repl, m => this.ParseReplacementEscape(m).Replace("$", "$$"));
        }
        /// <summary>置換文字列内のエスケープシークエンスひとつを解析します。</summary>
        private String ParseReplacementEscape(Match m) {
            // Up to three octal digits, e.g. "\101" gives 'A'.
            Group g = m.Groups["octal"];
            if (g.Success)
                return ((Char) Convert.ToInt32(g.Value, 8)).ToString();

            g = m.Groups["hex2"];
            if (g.Success)
                return ((Char) Int32.Parse(g.Value, System.Globalization.NumberStyles.AllowHexSpecifier))
                    .ToString();

            g = m.Groups["hex4"];
            if (g.Success)
                return ((Char) Int32.Parse(g.Value, System.Globalization.NumberStyles.AllowHexSpecifier))
                    .ToString();

            g = m.Groups["ctrl"];
            if (g.Success)
                return this.ToControl(g.Value);

            // Group 1 is everything after the backslash, and only the single-character branch gets
            // here. Known letters become control characters; anything else, such as "\/", yields
            // itself without the backslash.
            g = m.Groups[1];
            switch (g.Value[0]) {
                case 'a': return "\a";
                case 'b': return "\b";
                case 't': return "\t";
                case 'r': return "\r";
                case 'v': return "\v";
                case 'f': return "\f";
                case 'n': return "\n";
                case 'e': return "\x1B";
                default: return g.Value;
            }
        }
        /// <summary>コントロール文字を表す文字列を対応する文字に変換します。</summary>
        private String ToControl(String c) {
            // Uppercases the character and subtracts '@', so "\cA" and "\ca" give 1 and "\c["
            // gives 27. A character such as '1' falls outside 0..31 and throws.
            Int32 i = Char.ToUpperInvariant(c[0]) - '@';
            if (0 <= i && i < 0x20)
                return ((Char) i).ToString();
            throw new ArgumentException(String.Format("置換文字列に不正なコントロール文字が含まれています: \\c{0}", c));
        }

        #endregion

        #region Methods

        /// <summary>
        /// 指定された文字列をこのパターンで検索した結果を返します。
        /// </summary>
        /// <returns>文字列中にマッチがあれば true、なければ false。</returns>
        internal Boolean Search(String text) {
            return this.input.IsMatch(text);
        }

        /// <summary>
        /// 指定された文字列をこのパターンで検索し置換します。
        /// </summary>
        /// <param name="text">置換される文字列。置換結果は out パラメータにより返されます。</param>
        /// <param name="confirmer">置換前に呼ばれ、置換してよいか (文字列の置き換えを行うか否か) を返すデリゲート</param>
        /// <param name="multiline">マルチラインか</param>
        /// <returns>文字列中にマッチがあれば true、なければ false。</returns>
        internal Boolean SearchAndReplace(ref String text, Confirmer confirmer, Boolean multiline) {
            // The evaluator sets this for every match, even a declined one, so the result reports
            // matches rather than replacements.
            Boolean hit = false;
            MatchEvaluator replace = match => {
                hit = true;  // 置換したか否かを覚えておく
                // In multiline mode the confirmer sees just the match. Otherwise it gets the whole
                // input and a rebuilt copy: for "cat hat" with /a/o/, "c" + "o" + "t hat" previews
                // "cot hat".
                String oldText = match.Result(multiline ? "$&" : "$_");
                String newText;
                if (multiline)
                    newText = match.Result(this.replacement);
                else
                    newText = match.Result("$`" + this.replacement + "$'");
                // Returning the match unchanged leaves that spot as it was.
                if (!confirmer(oldText, newText))
                    return match.Value;
                return match.Result(this.replacement);
            };
            // A count of -1 replaces every match and 1 only the first found; under the r option
            // that is the rightmost.
            text = this.input.Replace(text, replace, this.global ? -1 : 1);
            return hit;
        }

        #endregion

        #region Nested type

        // 置換前に呼ばれ、置換してよいか (文字列の置き換えを行うか否か) を返すデリゲート
        public delegate Boolean Confirmer(String oldText, String newText);

        #endregion

        #region Initializer

        static Pattern() {
            // Matches an 'l' followed only by letters up to the end, e.g. "/a/b/gl" or "/a/Li". It
            // ignores delimiters, so a letter delimiter can also trigger it.
            LOptionChecker = new Regex("l[a-z]*?$",
                RegexOptions.IgnoreCase | RegexOptions.RightToLeft | RegexOptions.CultureInvariant);
            NonliteralPattern = new Regex(Pattern.NonliteralPatternSrc,
                RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
            LiteralPattern = new Regex(Pattern.LiteralPatternSrc,
                RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
            BackslashEscape = new Regex(BackslashEscapeSrc,
                RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
        }

        #endregion

    }
}
