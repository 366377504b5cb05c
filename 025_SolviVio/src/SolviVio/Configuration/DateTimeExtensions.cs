using System;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Utility extensions associated with <see cref="DateTime" />.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Converts the provided <see cref="DateTime" /> object into an <see cref="MFilesAPI.Timestamp" />.
        /// </summary>
        /// <param name="dateTime">DateTime object.</param>
        /// <param name="outputFormat">The desired output date time kind (local, utc or unspecified).</param>
        /// <returns>Timestamp.</returns>
        public static MFilesAPI.Timestamp ToTimestamp(this DateTime dateTime, DateTimeKind outputFormat = DateTimeKind.Local)
        {
            // Guaranteed to stay in the desired output format, even if the input is unspecified.
            var adjustedDateTime = dateTime;
            // Unspecified output keeps the input unchanged; Utc or Local input is converted, while
            // Unspecified input is treated as local by ToUniversalTime and as UTC by ToLocalTime.
            switch (outputFormat)
            {
                case DateTimeKind.Utc:
                    adjustedDateTime = dateTime.ToUniversalTime();
                    break;
                case DateTimeKind.Local:
                    adjustedDateTime = dateTime.ToLocalTime();
                    break;
                default:
                    break;
            }

            // Create.
            var result = new MFilesAPI.TimestampClass
            {
                Year = (uint)(adjustedDateTime.Year),
                Month = (uint)(adjustedDateTime.Month),
                Day = (uint)(adjustedDateTime.Day),
                Hour = (uint)(adjustedDateTime.Hour),
                Minute = (uint)(adjustedDateTime.Minute),
                Second = (uint)(adjustedDateTime.Second),
                // Milliseconds into nanoseconds.
                Fraction = (uint)(adjustedDateTime.TimeOfDay.Milliseconds * 1000000)
            };
            // Fraction is in nanoseconds with millisecond precision, e.g. 250 ms gives 250000000;
            // sub-millisecond ticks are dropped.
            return result;
        }

        /// <summary>
        /// Converts the provided <see cref="MFilesAPI.Timestamp" /> into an <see cref="DateTime" /> object.
        /// </summary>
        /// <param name="timestamp">Timestamp.</param>
        /// <returns>DateTime object.</returns>
        public static DateTime ToDateTime(this MFilesAPI.Timestamp timestamp, DateTimeKind outputFormat = DateTimeKind.Local)
        {
            // Create.
            return new DateTime(
                    year: (int)(timestamp.Year),
                    month: (int)(timestamp.Month),
                    day: (int)(timestamp.Day),
                    hour: (int)(timestamp.Hour),
                    minute: (int)(timestamp.Minute),
                    second: (int)(timestamp.Second),
                    kind: outputFormat
                )
                // Nanoseconds into milliseconds.
                .AddMilliseconds(timestamp.Fraction / 1000000.0);
        }
    }
}
