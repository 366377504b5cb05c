using System;

namespace SolviVio.MultiserverMode
{
	public static class DateTimeExtensions
	{
		/// <summary>
		/// Formats a date and time as the long date and the long time, separated by a bar.
		/// </summary>
		/// <param name="dateTime">Date and time to format.</param>
		/// <returns>The formatted text.</returns>
		public static string FormatDateTime(this DateTime dateTime)
		{
			// Uses the current culture's long formats, so the result depends on the server locale.
			return dateTime.ToLongDateString() + " | " + dateTime.ToLongTimeString();
		}
	}
}
