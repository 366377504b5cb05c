using System;

namespace CyviRel.ExternalConnectors.Libs.StringUtilities.Extensions
{
    /// <summary>
    /// Provides extension methods for string manipulation and comparison operations, including a weighted Levenshtein
    /// distance calculation that treats diacritics as partial matches.
    /// </summary>
    /// <remarks>The LevenshteinExtensions class offers extension methods that can be used to calculate
    /// string distances with configurable weighting for diacritic characters, which is useful when accurate comparison
    /// of accented text is required. All methods in this class are static and are designed to be used as extensions on
    /// the string type. This class is thread-safe.</remarks>
    public static class LevenshteinExtensions
    {
        /// <summary>
        /// Applied when two different characters have the same table replacement, such as 'a' and
        /// 'ä'.
        /// </summary>
        private const double DiacriticCost = 0.5;
        private const double DifferenceCost = 1;

        /// <summary>
        /// Calculates the edit distance between the specified strings using a modified algorithm that treats diacritics as
        /// partial matches and uses the specified Latin 1 variant code page for normalization.
        /// </summary>
        /// <remarks>Unlike the standard algorithm, this method penalizes mismatches involving
        /// diacritics to a lesser extent than other differences. This can be useful for applications such as internationalized text
        /// matching or fuzzy search, where diacritics should be considered closely related but not identical to their base
        /// characters.</remarks>
        /// <param name="string1">The first string to compare. Can be null.</param>
        /// <param name="string2">The second string to compare. Can be null.</param>
        /// <param name="codePage">The ISO 8859 code page to use for normalizing text. Defaults to Latin 1.</param>
        /// <returns>A value representing the minimum number of edits required to transform one string into the other. If both
        /// strings are null, returns 0; if one string is null, returns the length of the other string.</returns>
        public static double LevenshteinDistance(this string string1, string string2, DiacriticsExtensions.Iso8859CodePage codePage = DiacriticsExtensions.Iso8859CodePage.Latin1)
        {
            // Doubling every cost turns the 0.5 diacritic cost into the integer 1, so the whole
            // table can use ints. The final result is divided by 2 again.
            const int valueScalingFactor = 2;

            if (string1 == null && string2 == null)
            {
                return 0;
            }
            // With a null or empty side, the distance is the other string's plain length; no
            // diacritic weighting applies.
            if (string1 == null && string2 != null)
            {
                return string2.Length;
            }
            if (string2 == null && string1 != null)
            {
                return string1.Length;
            }
            if (string1.Length == 0)
            {
                return string2.Length;
            }
            if (string2.Length == 0)
            {
                return string1.Length;
            }

            string[] diacriticMap;
            int diacriticMapBase, diacriticMapTop;
            DiacriticsExtensions.GetDiacriticSettingsForCodepage(codePage, out diacriticMap, out diacriticMapBase, out diacriticMapTop);
            
            /* My modification: 
             * - Diacritics are considered lesser differences than other differences. 
             *      For example difference between 'a' and 'a' is 0, difference between 'a' and 'b' is 1, but difference between 'a' and 'ä' is 0.5.
             * - All values are scaled with a value scaling factor in order to avoid working with
             *      relatively large floating point values.
             */
            var d = new int[string2.Length];
            // The first row holds scaled insertion costs: position j costs (j+1)*2.
            for (var i = 1; i <= d.Length; i++)
            {
                d[i - 1] = i * valueScalingFactor;
            }

            for (var i = 0; i < string1.Length; i++)
            {
                // Initial diagonal and left values for row i, equal to the scaled cost of deleting
                // i characters.
                var leftUpValue = i * valueScalingFactor;
                var up = i * valueScalingFactor;
                var char1 = string1[i];
                for (var j = 0; j < string2.Length; j++)
                {
                    var left = leftUpValue;
                    leftUpValue = up;
                    up = d[j];
                    var char2 = string2[j];
                    // Equal characters carry the diagonal value forward unchanged. Otherwise the
                    // minimum of the diagonal, left and up neighbours is taken and the scaled
                    // substitution cost is added. Insertion and deletion therefore cost the same
                    // as a full mismatch or a diacritic mismatch, depending on the pair.
                    if (char1 != char2)
                    {
                        if (left < leftUpValue) leftUpValue = left;
                        if (up < leftUpValue) leftUpValue = up;
                        // The product is always 1.0 or 2.0, so Convert.ToInt32 is exact. Example:
                        // "a" and "ä" give 1, and the method returns 0.5.
                        leftUpValue += Convert.ToInt32(GetCostForCharacter(char1, char2, diacriticMap, diacriticMapBase, diacriticMapTop) * valueScalingFactor);
                    }
                    d[j] = leftUpValue;
                }
            }

            return (double)d[d.Length - 1] / valueScalingFactor;
        }

        private static double GetCostForCharacter(char char1, char char2, string[] diacriticMap, int diacriticMapBase, int diacriticMapTop)
        {
            if (char1 == char2)
            {
                return 0;
            }
            int _;
            var replacement1 = char1.ReplaceDiacritic(diacriticMap, diacriticMapBase, diacriticMapTop, out _);
            var replacement2 = char2.ReplaceDiacritic(diacriticMap, diacriticMapBase, diacriticMapTop, out _); 
            // Matching is case-sensitive: 'a' and 'A' have the same table replacement only if both
            // are unchanged, and they differ, so the pair costs the full 1.
            return (replacement1 == replacement2) ? DiacriticCost : DifferenceCost;
        }
    }
}
