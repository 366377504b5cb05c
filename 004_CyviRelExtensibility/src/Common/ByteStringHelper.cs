/*
 * Formats a byte count as readable text in the largest binary unit it reaches, from B up to TB.
 * Each unit is a power of 1024, and the number is formatted with the current culture's number
 * format.
 */
using System;

namespace CyviRel.Extensibility.Common
{
	public static class ByteStringHelper
	{
        public enum ByteUnits
        {
            B,
            KB,
            MB,
            GB,
            TB
        }
		public static string ConvertBytesToFormattedString(long bytes)
        {
            // The search starts at the highest unit: the enum has five values, so it starts at
            // index 4, which is TB.
            return ConvertBytesToFormattedStringPrivate(bytes, Enum.GetValues(typeof(ByteUnits)).Length - 1);
		}
        private static string ConvertBytesToFormattedStringPrivate(long bytes, int orderOfMagnitude)
        {
            var unitValue = Math.Pow(1024, orderOfMagnitude);

            // Example: 1536 bytes is below 1024^4, 1024^3 and 1024^2, and then meets 1024^1,
            // giving 1.50 KB in an English culture. Values under 1024, negatives included, print
            // as whole bytes.
            if (bytes < 1024)
                return FormatNumber(bytes, "#,0", ByteUnits.B);
            else if (bytes >= unitValue)
                return FormatNumber(1.0 * bytes / unitValue, "#,0.00", (ByteUnits)orderOfMagnitude);
            else
                return ConvertBytesToFormattedStringPrivate(bytes, orderOfMagnitude - 1);
        }

        private static string FormatNumber(double number, string numberFormat, ByteUnits byteUnit)
        {
            return number.ToString(numberFormat, System.Globalization.CultureInfo.CurrentCulture.NumberFormat) + " " + byteUnit.ToString();
        }
	}
}
