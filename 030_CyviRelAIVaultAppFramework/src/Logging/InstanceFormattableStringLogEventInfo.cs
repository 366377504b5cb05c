/*
 * A log event that also carries formattable-string message parts and an instance logging context.
 */
using System;

using NLog;

namespace CyviRel.AIVaultAppFramework.Logging
{
    internal class InstanceFormattableStringLogEventInfo : LogEventInfo
    {
        public FormattableString[] FormattableStringMessage { get; set; }

        internal InstanceLoggerContext LoggingContext { get; set; }
    }
}
