using System;

namespace SolviVio
{
	/// <summary>
	/// Extension methods for DateTime.
	/// </summary>
	public static class DateTimeExtensions
	{
		/// <summary>
		/// Converts a DateTime to an M-Files timestamp.
		/// </summary>
		/// <param name="dateTime">The date and time.</param>
		/// <returns>The timestamp.</returns>
		public static MFilesAPI.Timestamp ToUtcTimestamp(this DateTime dateTime)
		{
			// Convert to UTC if required.
			if (dateTime.Kind == DateTimeKind.Local)
				dateTime = dateTime.ToUniversalTime();

			// Create the timestamp.
			MFilesAPI.TimestampClass timestamp = new MFilesAPI.TimestampClass();
			// Only Local values are shifted above, so Unspecified values are stored as though they
			// were already UTC.
			timestamp.Year = (uint)dateTime.Year;
			timestamp.Month = (uint)dateTime.Month;
			timestamp.Day = (uint)dateTime.Day;
			timestamp.Hour = (uint)dateTime.Hour;
			timestamp.Minute = (uint)dateTime.Minute;
			timestamp.Second = (uint)dateTime.Second;
			// The fraction holds milliseconds times a million, so 250 ms becomes 250000000 and
			// reads back as 250. Anything finer than a millisecond is lost.
			timestamp.Fraction = (uint)(dateTime.Millisecond * (double)1e6);

			// Return the timestamp.
			return timestamp;
		}

		/// <summary>
		/// Converts an M-Files timestamp to a DateTime in UTC.
		/// </summary>
		/// <param name="timestamp">The timestamp.</param>
		/// <returns>The DateTime.</returns>
		public static DateTime ToUtcDateTime(this MFilesAPI.Timestamp timestamp)
		{
			// The constructor throws ArgumentOutOfRangeException for out-of-range fields, such as
			// a fraction of 1e9 or more, which gives millisecond 1000.
			return new DateTime
			(
				(int)timestamp.Year,
				(int)timestamp.Month,
				(int)timestamp.Day,
				(int)timestamp.Hour,
				(int)timestamp.Minute,
				(int)timestamp.Second,
				(int)(timestamp.Fraction / (double)1e6),
				DateTimeKind.Utc
			);
		}
	}
}
