using System;
using System.Text;
using System.Text.RegularExpressions;

namespace CyviRel.ExternalConnectors.Libs.StringUtilities.Extensions
{
    /// <summary>
    /// Provides extension methods for common string operations, including comparison, splitting, and replacement
    /// routines with enhanced case handling and character normalization.
    /// </summary>
    /// <remarks>The StringExtensions class contains static methods that augment the functionality of the
    /// System.String type, offering utilities such as case-insensitive matching, whitespace-aware splitting, and special
    /// character replacement. These extensions are designed to simplify common text processing tasks and improve code
    /// readability when working with strings. All methods are thread-safe and have no side effects on their input
    /// arguments.</remarks>
    public static class StringExtensions
    {
        /// <summary>
        /// Applies only to the regexes in this class. ReplaceIgnoreCase takes its own timeout.
        /// </summary>
        private static TimeSpan DefaultRegexTimeout { get; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Determines whether the specified string is equal to any of the provided search strings using ordinal (binary)
        /// comparison.
        /// </summary>
        /// <param name="str">The string to compare against the search strings.</param>
        /// <param name="searchStrings">An array of strings to compare with the specified string. The comparison is performed in the order of the
        /// array.</param>
        /// <returns>true if the specified string is equal to any of the strings in the array; otherwise, false.</returns>
        public static bool EqualsAny(this string str, params string[] searchStrings)
        {
            foreach (var searchString in searchStrings)
            {
                // Uses string equality, so a null str matches a null entry. A null searchStrings
                // array throws.
                if (str == searchString)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Splits the specified string into an array of substrings using one or more white-space characters as
        /// delimiters.
        /// </summary>
        /// <remarks>Consecutive white-space characters are treated as a single delimiter. Leading and
        /// trailing white-space characters in the input string will result in empty entries. The method uses a fixed
        /// regular expression timeout to help prevent excessive processing time for very large input strings.</remarks>
        /// <param name="str">The string to be split. Cannot be null.</param>
        /// <returns>An array of strings containing the parts of the input string, split by any white-space characters.</returns>
        public static string[] SplitByWhitespace(this string str)
        {
            // Leading or trailing whitespace produces an empty first or last element. Example: " a
            // b" gives ["", "a", "b"].
            return new Regex(@"\s+", RegexOptions.None, DefaultRegexTimeout).Split(str);
        }

        /// <summary>
        /// Replaces all occurrences of a specified search string in the input text with a replacement string, using
        /// case-insensitive matching.
        /// </summary>
        /// <remarks>If no occurrences of the search string are found, the original text is returned
        /// unchanged. This method uses regular expressions internally; the regexTimeout parameter helps prevent
        /// excessive execution time on large or complex input.</remarks>
        /// <param name="text">The string in which to search and replace occurrences. Cannot be null if the method returns a non-null
        /// value.</param>
        /// <param name="searchString">The string to search for within the input text. Cannot be null or empty.</param>
        /// <param name="replacement">The string to replace each occurrence of the search string with. Can be empty, but cannot be null.</param>
        /// <param name="regexTimeout">The amount of time before regex processing times out. Specify TimeSpan.Zero to allow regex processing to run
        /// indefinitely.</param>
        /// <returns>A new string with all case-insensitive occurrences of the search string replaced with the replacement
        /// string. If the input text is null or empty, the search string is null or empty, or the replacement is null, the original
        /// input text is returned.</returns>
        public static string ReplaceIgnoreCase(this string text, string searchString, string replacement, TimeSpan regexTimeout)
        {
            if (string.IsNullOrEmpty(text) ||
                string.IsNullOrEmpty(searchString) ||
                replacement == null)
            {
                // A null text, empty search or null replacement returns text unchanged; an empty
                // replacement is allowed and deletes the matches.
                return text;
            }

            // Quote the search string to avoid the regex interpretation.
            // For example "ä + ä" -> "ä \+ ä" -> the regex matches found do not include the + and spaces anymore, because + means "one or more occurrences" when unquoted:
            // "something without special chars" -> [Regex.Escape("something without special chars")] -> "something\ without\ special\ chars"
            searchString = Regex.Escape(searchString);

            // The replacement is still parsed for substitutions, so a '$' in it can be read as a
            // group reference.
            return Regex.Replace(text, searchString, replacement, RegexOptions.IgnoreCase,
                regexTimeout == TimeSpan.Zero ? Regex.InfiniteMatchTimeout : regexTimeout);
        }

        /// <summary>
        /// Returns a new string in which all non-standard space characters are replaced with regular spaces.
        /// </summary>
        /// <remarks>This method is useful for normalizing text input that may contain various Unicode
        /// space characters. It replaces no-break spaces, figure spaces, narrow no-break spaces, and ideographic spaces
        /// with standard ASCII spaces. All other characters are left unchanged.</remarks>
        /// <param name="str">The input string to process. Cannot be null.</param>
        /// <returns>A new string with all special space characters replaced by regular spaces. If the input string is null or
        /// empty, the original string is returned.</returns>
        public static string ReplaceNonBreakingSpacesWithSpaces(this string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            var stringBuilder = new StringBuilder();
            foreach (var ch in str)
            {
                switch (ch)
                {
                    // Only these four characters are replaced. Other Unicode spaces, such as en
                    // space or thin space, stay as they are.
                    case '\x00A0': // NO-BREAK SPACE
                    case '\x2007': // FIGURE SPACE
                    case '\x202F': // NARROW NO-BREAK SPACE
                    case '\x3000': // IDEOGRAPHIC SPACE
                        stringBuilder.Append(' ');
                        break;
                    default:
                        stringBuilder.Append(ch);
                        break;
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns a new string in which all format characters in the input string are replaced with regular spaces.
        /// </summary>
        /// <remarks>This method is useful for normalizing text input that may contain non-printable
        /// format characters, such as zero-width spaces or directionality marks. All other characters in the input
        /// string are preserved.</remarks>
        /// <param name="str">The input string to process. Cannot be null.</param>
        /// <returns>A string in which all characters classified as format characters are replaced with regular space characters.
        /// If the input string is null or empty, the original string is returned.</returns>
        public static string ReplaceFormatCharactersWithSpaces(this string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            var stringBuilder = new StringBuilder();
            foreach (var ch in str)
            {
                switch (char.GetUnicodeCategory(ch))
                {
                    // The Format category includes zero-width and direction-mark characters. Each
                    // one becomes a space, so text that was joined becomes separated.
                    case System.Globalization.UnicodeCategory.Format:
                        stringBuilder.Append(' ');
                        break;
                    default:
                        stringBuilder.Append(ch);
                        break;
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Replaces all problematic characters in the specified string with normal spaces.
        /// </summary>
        /// <remarks>This method is useful for normalizing text input that may contain special
        /// whitespace characters, such as non-breaking spaces or format characters. The operation does not modify the
        /// original string, but returns a new string with the specified replacements.</remarks>
        /// <param name="str">The input string to process. Problematic characters will be replaced with regular spaces.</param>
        /// <returns>A new string in which all problematic characters have been replaced with normal spaces.</returns>
        public static string ReplaceProblemCharactersWithSpaces(this string str)
        {
            // Neither step produces a character the other would change, so the order of the two
            // calls does not affect the result.
            return str.ReplaceFormatCharactersWithSpaces().ReplaceNonBreakingSpacesWithSpaces();
        }

        /// <summary>
        /// Returns a new string in which all line breaks in the input string are replaced with the specified line
        /// separator.
        /// </summary>
        /// <remarks>This method can be used to standardize line endings in text, which is useful when
        /// processing or displaying text on different platforms. The method does not modify the original string.
        /// Consecutive line breaks are each replaced individually.</remarks>
        /// <param name="str">The string in which to normalize line separators.</param>
        /// <param name="lineSeparator">The string to use as the replacement for each line break in the input. Cannot be null.</param>
        /// <returns>A new string with all line breaks replaced by the specified line separator. If the input string is null or
        /// empty, the original string is returned.</returns>
        public static string NormalizeLineSeparators(this string str, string lineSeparator)
        {
            return string.IsNullOrEmpty(str) ?
                str : new Regex("\\r?\\n|\\r", RegexOptions.None, DefaultRegexTimeout).Replace(str, lineSeparator);
        }
    }
}
