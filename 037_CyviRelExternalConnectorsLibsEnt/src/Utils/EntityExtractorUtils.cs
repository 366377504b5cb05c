/*
 * Prepares text for the extractors: it folds names into comparison keys, splits text into tokens,
 * replaces character variants before regex matching and reads the tokens that precede an
 * occurrence. Every regex uses the two-second DefaultRegexTimeout.
 */
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;
using CyviRel.ExternalConnectors.Libs.StringUtilities.Extensions;
using System;
using System.Text.RegularExpressions;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors.Utils
{
    public static class EntityExtractorUtils
    {
        private static TimeSpan DefaultRegexTimeout { get; } = TimeSpan.FromSeconds(2);

        public static Func<string, string> GetStringNormalizer()
        {
            return new Func<string, string>(
                delegate(string str)
                {
                    string str_out;
                    // Lowercases the string, turns problem characters and line separators into
                    // spaces and trims it, so the article checks below see a clean start.
                    str_out = StringExtensions
                        .NormalizeLineSeparators(StringExtensions.ReplaceProblemCharactersWithSpaces(str.ToLowerInvariant()), " ")
                        .Trim(); // handle line separators before unifying whitespace
                    str_out = str_out.RemoveDiacritics();

                    // At most one leading article is stripped. Example: "The Acme, Inc." becomes
                    // "acme, inc." here and "acmeinc" after the final replace.
                    if (str_out.StartsWith("the "))
                    {
                        str_out = str_out.Substring("the ".Length);
                    }
                    else if (str_out.StartsWith("an "))
                    {
                        str_out = str_out.Substring("an ".Length);
                    }
                    else if (str_out.StartsWith("a "))
                    {
                        str_out = str_out.Substring("a ".Length);
                    }

                    // Removes every punctuation character, '|' and whitespace run, so the key
                    // ignores spacing and punctuation.
                    return new Regex(@"[\p{P}|\s]+", RegexOptions.None, DefaultRegexTimeout).Replace(str_out, "");
                });
        }

        public static string[] Tokenize(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return new string[] { };
            }

            var str_trim = str.Trim();
            // Splits on runs of commas, '|' and whitespace, so "a, b|c" gives ["a", "b", "c"];
            // trimming first stops outer whitespace from producing empty tokens.
            return new Regex(@"[,|\s]+", RegexOptions.None, DefaultRegexTimeout).Split(str_trim);
        }

        /// <summary>
        /// Make sure that special characters we are using with regex are properly taken into account.
        /// This is done by writing a regex, which catches all possible variations of certain characters, and 
        /// replacing them with defualt one.
        /// </summary>
        /// <param name="plainText"></param>
        public static string PreProcessText(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return "";
            }

            var retVal = StringExtensions.NormalizeLineSeparators(plainText, "\n");

            var regExp1 = new Regex(@"[\p{Zl}\p{Zp}]", RegexOptions.None, DefaultRegexTimeout);
            // Unicode line and paragraph separators become newlines too, so later patterns can
            // rely on \n alone.
            retVal = regExp1.Replace(retVal, "\n");

            var regExp2 = new Regex(@"[\p{Zs}\p{C}-[\n]]", RegexOptions.None, DefaultRegexTimeout);
            // Uses class subtraction: every space separator and every control or other character
            // except \n becomes a space, which also turns tabs into spaces that the next step
            // collapses.
            retVal = regExp2.Replace(retVal, " ");

            var regExp3 = new Regex(@"[ \t\v]+", RegexOptions.None, DefaultRegexTimeout);
            retVal = regExp3.Replace(retVal, " ");

            var regExp4 = new Regex(@"[\u2018\u2019\u201B\u2032\u2039\u203A\uFF07]", RegexOptions.None, DefaultRegexTimeout);
            // This and the following replacements map each listed set of characters to one plain
            // ASCII character, so patterns need not list the variants.
            retVal = regExp4.Replace(retVal, "'");

            var regExp5 = new Regex(@"[\u00AB\u00BB\u201C\u201D\u2033\u210F\u301D\u301E\uFF02]", RegexOptions.None, DefaultRegexTimeout);
            retVal = regExp5.Replace(retVal, "\"");

            var regExp6 = new Regex(@"[\u002D\u00AD\u2010\u2011\u2212\u2796\uFE63\uFF0D]", RegexOptions.None, DefaultRegexTimeout);
            retVal = regExp6.Replace(retVal, "-");

            var regExp7 = new Regex(@"[\u2236\uFF1A]", RegexOptions.None, DefaultRegexTimeout);
            retVal = regExp7.Replace(retVal, ":");

            var regExp8 = new Regex(@"[\u2026]", RegexOptions.None, DefaultRegexTimeout);
            // Expanding to three dots and collapsing spaces both change the length, so match
            // positions refer to the processed text rather than the input.
            retVal = regExp8.Replace(retVal, "...");

            return retVal;
        }

        public static string[] GetPreviousNTokens(string docFullText, EntityAnnotationOccurrence occurrence, int tokenCount)
        {
            string[] nTokens = null;

            // Returns null, not an empty array, when the occurrence begins at or before 0
            // (unassigned indices are -1) or has no tokens before it.
            if (occurrence.Begin > 0)
            {
                string text = docFullText.Substring(0, occurrence.Begin);
                string[] allTokens = Tokenize(text);

                if (allTokens.Length == 0)
                {
                    return nTokens;
                }

                if (allTokens.Length < tokenCount)
                {
                    tokenCount = allTokens.Length;
                }

                nTokens = new string[tokenCount];
                // Copies the last tokenCount tokens: with the text "Signed by the " before an
                // occurrence and tokenCount 2, the result is ["by", "the"].
                Array.Copy(allTokens, allTokens.Length - tokenCount, nTokens, 0, tokenCount);
            }

            return nTokens;
        }
    }
}
