using System.Globalization;

namespace CyviRel.Discovery.Helpers
{
	public static class FormatHelper
	{
		/// <summary>
		/// Formats number to simple local number format (example: 10000 -> "10 000" Swedish-format)
		/// </summary>
		public static string ToSimpleLocalNumberFormat(this long number)
		{
			// N0 rounds to whole numbers and groups digits by the current culture. For example
			// 10000.6 gives "10,001" under en-US.
			return number.ToString("N0", CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Formats number to simple local number format (example: 10000.1234 -> "10 000" Swedish-format)
		/// </summary>
		public static string ToSimpleLocalNumberFormat(this double number)
		{
			return number.ToString("N0", CultureInfo.CurrentCulture);
		}
	}
}
