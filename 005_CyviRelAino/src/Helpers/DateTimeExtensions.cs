using System;

namespace CyviRel.ServerBackends.Common.Utils
{
    /// <summary>
    /// Conversions between dates and Unix time used by the chat history and the protobuf JSON
    /// converter.
    /// </summary>
    internal static class DateTimeExtensions
    {
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The date with the given kind; the clock time is kept as it is.
        /// </summary>
        public static DateTime ToDateTime(this DateTime dateTime, DateTimeKind kind)
        {
            return DateTime.SpecifyKind(dateTime, kind);
        }

        /// <summary>
        /// Whole seconds since the Unix epoch.
        /// </summary>
        public static long ToUnixTimestamp(this DateTime dateTime)
        {
            return (long)Math.Floor((dateTime.ToUniversalTime() - UnixEpoch).TotalSeconds);
        }
    }
}
