/*
 * Checks how a pattern argument's delimiter, flags and escapes are parsed by running one
 * SearchAndReplace on sample text and comparing the rewritten string.
 */
using System;
using Xunit;

namespace Belravio.MFind.Tests {
    /// <summary>
    /// 検索/置換パターンの書式とオプションを確かめます。
    /// </summary>
    public class PatternTests {
        /// <summary>
        /// By default only the first match is replaced, g replaces every match and r only the last;
        /// x drops whitespace and # comments so "a a" matches "aa"; l takes the pattern and $0
        /// literally.
        /// </summary>
        [Theory]
        [InlineData("/a/X/", "aaa a", "Xaa a")]
        [InlineData("/a/X/g", "aaa a", "XXX X")]
        [InlineData("/a/X/r", "aaa a", "aaa X")]
        [InlineData("/a a # comment/X/x", "aaa a", "Xa a")]
        [InlineData("/a.$/$0/l", "a.$ ab", "$0 ab")]
        [InlineData(@"/a\/b/c/", "a/b", "c")]
        [InlineData("|a/b|c|", "a/b", "c")]
        [InlineData(@"/a/\t\x41\u0042\103\cA\\$0/", "a", "\tABC\u0001\\a")]
        public void Replaces(String arg, String text, String expected) {
            var pattern = new Pattern(arg, false);
            // The callback approves every proposed replacement, so the result depends only on the
            // pattern and its flags.
            Assert.True(pattern.SearchAndReplace(ref text, (oldText, newText) => true, false));
            Assert.Equal(expected, text);
        }
    }
}
