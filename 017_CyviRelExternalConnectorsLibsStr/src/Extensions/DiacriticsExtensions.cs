using System;
using System.Globalization;
using System.Text;

namespace CyviRel.ExternalConnectors.Libs.StringUtilities.Extensions
{
    /// <summary>
    /// Provides extension methods for manipulating and replacing diacritic characters in strings and individual
    /// characters.
    /// </summary>
    /// <remarks>DiacriticsExtensions includes methods for removing diacritic marks from strings, replacing
    /// diacritics with their ISO-8859 code page equivalents, and counting the number of diacritic replacements.
    /// These utilities are useful for text normalization, search, and compatibility scenarios where diacritic-insensitive
    /// comparison or transformation is required. The extensions support multiple ISO-8859 code pages for flexible
    /// integration with legacy and modern text processing workflows.</remarks>
    public static class DiacriticsExtensions
    {
        /// <summary>
        /// Indexed by character code minus 0xC0, and covers 0xC0 through 0xFF in order. Example:
        /// 'é' is 0xE9, giving index 0x29 = 41, which maps to "e". Entries may be longer than one
        /// character, as with "ss" and "th", so callers must not assume that replacement keeps the
        /// length.
        /// </summary>
        private static readonly string[] iso8859Latin1DiacriticMap = new string[]
            {
                "A",    // [0] 'À' 0xC0
                "A",    // [1] 'Á' 0xC1
                "A",    // [2] 'Â' 0xC2
                "A",    // [3] 'Ã' 0xC3
                "A",    // [4] 'Ä' 0xC4
                "A",    // [5] 'Å' 0xC5
                "A",    // [6] 'Æ' 0xC6
                "C",    // [7] 'Ç' 0xC7
                "E",    // [8] 'È' 0xC8
                "E",    // [9] 'É' 0xC9
                "E",    // [10] 'Ê' 0xCA
                "E",    // [11] 'Ë' 0xCB
                "I",    // [12] 'Ì' 0xCC
                "I",    // [13] 'Í' 0xCD
                "I",    // [14] 'Î' 0xCE
                "I",    // [15] 'Ï' 0xCF
                "D",    // [16] 'Ð' 0xD0
                "N",    // [17] 'Ñ' 0xD1
                "O",    // [18] 'Ò' 0xD2
                "O",    // [19] 'Ó' 0xD3
                "O",    // [20] 'Ô' 0xD4
                "O",    // [21] 'Õ' 0xD5
                "O",    // [22] 'Ö' 0xD6
                "×",    // [23] '×' 0xD7
                "O",    // [24] 'Ø' 0xD8
                "U",    // [25] 'Ù' 0xD9
                "U",    // [26] 'Ú' 0xDA
                "U",    // [27] 'Û' 0xDB
                "U",    // [28] 'Ü' 0xDC
                "Y",    // [29] 'Ý' 0xDD
                "Th",   // [30] 'Þ' 0xDE
                "ss",   // [31] 'ß' 0xDF
                "a",    // [32] 'à' 0xE0
                "a",    // [33] 'á' 0xE1
                "a",    // [34] 'â' 0xE2
                "a",    // [35] 'ã' 0xE3
                "a",    // [36] 'ä' 0xE4
                "a",    // [37] 'å' 0xE5
                "a",    // [38] 'æ' 0xE6
                "c",    // [39] 'ç' 0xE7
                "e",    // [40] 'è' 0xE8
                "e",    // [41] 'é' 0xE9
                "e",    // [42] 'ê' 0xEA
                "e",    // [43] 'ë' 0xEB
                "i",    // [44] 'ì' 0xEC
                "i",    // [45] 'í' 0xED
                "i",    // [46] 'î' 0xEE
                "i",    // [47] 'ï' 0xEF
                "d",    // [48] 'ð' 0xF0
                "n",    // [49] 'ñ' 0xF1
                "o",    // [50] 'ò' 0xF2
                "o",    // [51] 'ó' 0xF3
                "o",    // [52] 'ô' 0xF4
                "o",    // [53] 'õ' 0xF5
                "o",    // [54] 'ö' 0xF6
                "÷",    // [55] '÷' 0xF7
                "o",    // [56] 'ø' 0xF8
                "u",    // [57] 'ù' 0xF9
                "u",    // [58] 'ú' 0xFA
                "u",    // [59] 'û' 0xFB
                "u",    // [60] 'ü' 0xFC
                "y",    // [61] 'ý' 0xFD
                "th",   // [62] 'þ' 0xFE
                "y"     // [63] 'ÿ' 0xFF
            };

        /// <summary>
        /// Specifies code page values for ISO-8859 character encodings.
        /// </summary>
        /// <remarks>Use this enumeration to identify the ISO-8859 code page variant when configuring
        /// text processing operations that rely on specific encoding rules, such as filtering or diacritic
        /// replacement. The values correspond to ISO-8859-1 (Latin-1) and may be extended to support
        /// additional ISO-8859 code pages as needed.</remarks>
        public enum Iso8859CodePage
        {
            /// <summary>
            /// GetDiacriticSettingsForCodepage ignores this value and always returns the Latin-1
            /// table.
            /// </summary>
            Latin1 // ISO-8859-1
        }

        /// <summary>
        /// Removes all diacritic marks from the specified string.
        /// </summary>
        /// <remarks>The method returns a version of the input string without any accent or diacritic
        /// marks, preserving the original characters otherwise. Use this method to normalize text for
        /// case-insensitive or accent-insensitive comparisons.</remarks>
        /// <param name="str">The string from which to remove diacritic characters. If null or whitespace, it is returned unchanged.</param>
        /// <returns>A new string with all diacritic characters removed.</returns>
        public static string RemoveDiacritics(this string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return str;
            }

            // FormD splits a precomposed letter into its base letter and combining marks, so
            // dropping NonSpacingMark characters removes the accents. Letters without a
            // decomposition, such as 'ø' or 'ß', pass through unchanged.
            var normalizedString = str.Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder();

            foreach (var c in normalizedString)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(c);
                }
            }

            // Recomposes the remaining sequences so the result is in composed form again.
            return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Returns the string representation of the character, replacing any recognized diacritic with its non-diacritic
        /// equivalent.
        /// </summary>
        /// <remarks>This method is useful for normalizing text by removing diacritic marks, which can
        /// facilitate text comparison or searching regardless of accented characters.</remarks>
        /// <param name="ch">The character to evaluate and potentially replace.</param>
        /// <param name="codePage">The ISO-8859 code page to use for diacritic analysis and replacement.</param>
        /// <param name="diacriticCount">When the method returns, contains the number of diacritic replacements performed. Set to 0 if no replacement
        /// occurs.</param>
        /// <returns>A string containing the replaced character if a diacritic was found; otherwise, a string containing the
        /// original character.</returns>
        public static string ReplaceDiacritic(this char ch, Iso8859CodePage codePage, out int diacriticCount)
        {
            // Fetches the table on every call; for loops, prefer the overload that takes the table
            // directly.
            GetDiacriticSettingsForCodepage(codePage, out string[] diacriticMap, out int diacriticMapBase, out int diacriticMapTop);

            return ReplaceDiacritic(ch, diacriticMap, diacriticMapBase, diacriticMapTop, out diacriticCount);
        }

        /// <summary>
        /// Returns the replacement string for the specified character if it is a diacritic within the provided code page
        /// map; otherwise, returns the character as a string.
        /// </summary>
        /// <remarks>Use this method to normalize or sanitize input by replacing diacritics with their
        /// unaccented equivalents, which can be useful for search, indexing, or display scenarios where diacritics
        /// should be ignored.</remarks>
        /// <param name="ch">The character to evaluate for diacritic replacement.</param>
        /// <param name="diacriticMap">An array of replacement strings, where each index corresponds to a character in the specified code page range.</param>
        /// <param name="diacriticMapBase">The base value used to calculate the index in diacriticMap for a given character. Indicates the starting code
        /// point for the mapping.</param>
        /// <param name="diacriticMapTop">The highest code point value, exclusive, that is within the bounds of diacriticMap.</param>
        /// <param name="diacriticCount">An output parameter that receives the number of diacritic replacements performed. Set to 1 if a replacement is
        /// made; otherwise, 0.</param>
        /// <returns>A string containing the diacritic-replaced version of the character if it is mapped; otherwise, a string
        /// containing the original character.</returns>
        public static string ReplaceDiacritic(this char ch, string[] diacriticMap, int diacriticMapBase, int diacriticMapTop, out int diacriticCount)
        {
            diacriticCount = 0;

            // Every character in the table range counts as a replacement, even entries that map to
            // themselves, such as '×' and '÷'. Characters outside the range, including other
            // accented letters, are returned unchanged and count 0.
            if (IsDiacriticCharacter(ch, diacriticMapBase, diacriticMapTop))
            {
                diacriticCount++;
                // ch is at least diacriticMapBase and less than diacriticMapTop here, so the index
                // stays within 0 to map length minus 1.
                return diacriticMap[ch - diacriticMapBase];
            }
            else
            {
                return ch.ToString();
            }
        }

        /// <summary>
        /// Replaces any characters with diacritics in the input string according to the full mapping for the specified ISO
        /// 8859 code page.
        /// </summary>
        /// <remarks>This method uses the Latin-1 (ISO8859-1) code page settings by default. Only
        /// characters with defined diacritic mappings within the code page are replaced; other characters remain
        /// unchanged.</remarks>
        /// <param name="str">The string to process. May be null, empty or consist only of whitespace.</param>
        /// <param name="codePage">The ISO 8859 code page to use for diacritic replacement. The default is Latin-1.</param>
        /// <param name="replacedCount">When this method returns, contains the number of replaced characters.</param>
        /// <returns>A new string in which diacritic characters have been replaced with their closest non-diacritic equivalents
        /// as defined by the mapping for the specified code page. If the input is null or consists only of whitespace,
        /// returns it unchanged.</returns>
        public static string ReplaceDiacritics(this string str, Iso8859CodePage codePage, out int replacedCount)
        {
            replacedCount = 0;
            // For null, empty or whitespace-only input, replacedCount stays 0.
            if (string.IsNullOrWhiteSpace(str))
            {
                return str;
            }

            var stringBuilder = new StringBuilder(str.Length);
            string[] diacriticMap;
            int diacriticMapBase;
            int diacriticMapTop;
            GetDiacriticSettingsForCodepage(codePage, out diacriticMap, out diacriticMapBase, out diacriticMapTop);
            
            foreach (var ch in str)
            {
                int currentReplaceCount;
                string diacriticReplacedCh = ReplaceDiacritic(ch, diacriticMap, diacriticMapBase, diacriticMapTop, out currentReplaceCount);
                // The count is of replaced characters, not output length. Example: "ßé" gives
                // "sse" with replacedCount 2.
                replacedCount += currentReplaceCount;
                stringBuilder.Append(diacriticReplacedCh);
            }

            return stringBuilder.ToString();
        }

        internal static bool IsDiacriticCharacter(char ch, int diacriticMapBase, int diacriticMapTop)
        {
            // The lower bound is inclusive and the upper bound exclusive, which matches
            // diacriticMapTop being base plus length.
            return ch >= diacriticMapBase &&
                   ch < diacriticMapTop;
        }

        internal static void GetDiacriticSettingsForCodepage(Iso8859CodePage codePage, out string[] diacriticMap, out int diacriticMapBase, out int diacriticMapTop)
        {
            diacriticMap = iso8859Latin1DiacriticMap;
            diacriticMapBase = 0xC0;
            // For Latin-1 this is 0xC0 + 64 = 0x100, so every character from 0xC0 through 0xFF is
            // covered.
            diacriticMapTop = diacriticMapBase + diacriticMap.Length;
        }
    }
}
