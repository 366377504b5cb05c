using System;
using MFilesAPI;

namespace SolviVio.Common
{
    /// <summary>
    /// Equality helpers for typed property values.
    /// </summary>
    public static class TypedValueExtensionMethods
    {
        /// <summary>
        /// Returns whether the two typed values are equal.
        /// </summary>
        /// <param name="left">The left item to compare.</param>
        /// <param name="right">The right item to compare.</param>
        /// <param name="options">Any options to modify the behavior of the function.</param>
        /// <returns>
        /// Whether the two typed values are equal.
        /// </returns>
        public static bool IsEqual(this TypedValue left, TypedValue right, EqualityCompareOptions options = EqualityCompareOptions.Default)
        {
            // If either of the pointers is null then they are different.
            if (null == left || null == right)
            {
                // Two null values also count as different, so this never returns true for null
                // input.
                return false;
            }

            if (left.DataType != right.DataType)
            {
                // Values of different data types never compare equal, even if their displayed text
                // matches.
                return false;
            }

            // Compare lookups if the data type is lookup
            if (left.DataType == MFDataType.MFDatatypeLookup
                || left.DataType == MFDataType.MFDatatypeMultiSelectLookup)
            {
                // Lookup values are compared as lookup collections, with the same options passed
                // through.
                if (!(left.GetValueAsLookups().IsEqual(right.GetValueAsLookups(), options)))
                {
                    return false;
                }
            }
            else // The rest of the types
            {
                // Value comparison
                if (options.HasFlag(EqualityCompareOptions.TextCaseSensitive)
                    && (left.DataType == MFDataType.MFDatatypeText
                        || left.DataType == MFDataType.MFDatatypeMultiLineText))
                {
                    // Case-sensitive comparison happens only when the option is set and the type
                    // is text or multi-line text. All other types ignore that flag.
                    return
                        string.Compare(
                            left.GetValueAsUnlocalizedText(),
                            right.GetValueAsUnlocalizedText(),
                            false) == 0;
                }
                else
                {
                    // All remaining types, and text without the case-sensitive flag, rely on
                    // TypedValue's own comparison.
                    if (left.CompareTo(right) != 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
