/*
 * Formats a whole or fractional number in the current culture with digit grouping and no decimals,
 * e.g. 1234567 becomes "1,234,567" under en-US.
 */
using MFilesAPI;
using System.Globalization;

namespace CyviRel.BatchProcessor.Helpers
{
    public static class FormatHelper
    {
       
        public static string ToSimpleLocalNumberFormat(this long number)
        {
            return number.ToString("N0", CultureInfo.CurrentCulture);
        }

        public static string ToSimpleLocalNumberFormat(this double number)
        {
            return number.ToString("N0", CultureInfo.CurrentCulture);
        }

    }
}
