/*
 * Renders each argument of a formatted log message through a registered sensitivity filter, so the
 * value is written, redacted or shaped according to the configured LogSensitivity and custom
 * flags. When a FormattableString is rendered with this provider, GetFormat returns the formatter
 * itself, and Format is called once per argument. Format picks the filter registered for the
 * argument's type or for any type it can be assigned to, preferring an exact match. Nulls, strings
 * and types without a filter fall back to plain formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SolviVio.Configuration.Logging
{
    public class LogSensitivityCustomFormatter
            : IFormatProvider, ICustomFormatter
    {
        public LogSensitivityFilterFactory LogSensitivityValueProviderFactory { get; set; }
        public LogSensitivity SensitivityLevel { get; set; }
        private ILogger Logger { get; } = LogManager.GetLogger(typeof(LogSensitivityCustomFormatter));
        public List<SensitivityFlag> CustomSensitivityFlags { get; set; } = new List<SensitivityFlag>();

        public LogSensitivityCustomFormatter(LogSensitivity sensitivityLevel, List<SensitivityFlag> customSensitivityFlags, LogSensitivityFilterFactory logSensitivityValueProviderFactory = null)
        {
            SensitivityLevel = sensitivityLevel;
            CustomSensitivityFlags = customSensitivityFlags ?? new List<SensitivityFlag>();
            LogSensitivityValueProviderFactory = logSensitivityValueProviderFactory;
        }

        object IFormatProvider.GetFormat(Type formatType)
        {
            // Only requests for ICustomFormatter are answered. Any other request returns null,
            // which leaves number and date formatting to the defaults.
            if (formatType == typeof(ICustomFormatter))
                return this;

            return null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            // A null argument renders as an empty string, and a string passes through without
            // going to any filter.
            if (arg == null)
                return string.Empty;

            if (arg is string)
                return arg as string;

            var argumentType = arg.GetType();
            string message = $"Attempting to retrieve sensitivity filter for type {argumentType.FullName}.";
            Logger.Trace(FormattableStringFactory.Create(message));

            // Without a factory of its own, the formatter takes the shared
            // LogSensitivityFilterFactory.Default and keeps it on this instance.
            if (this.LogSensitivityValueProviderFactory == null)
                this.LogSensitivityValueProviderFactory = LogSensitivityFilterFactory.Default;

            // Candidates include base classes and interfaces of the argument's type. An exact
            // match sorts first; the stable OrderBy keeps the remaining candidates in dictionary
            // order, so a type that implements two registered interfaces gets whichever one is
            // enumerated first.
            var closestType = LogSensitivityValueProviderFactory
                ?.RegisteredTypes
                ?.Where(t => t.IsAssignableFrom(argumentType))
                .OrderBy(t => (t == argumentType) ? 0 : 1) // Precedence for exact types vs. interfaces
                .FirstOrDefault();
            if (null != closestType)
            {
                // The chosen type is itself a registered key, so GetFilter finds it directly.
                var filter = this.LogSensitivityValueProviderFactory?.GetFilter(closestType, true);
                message = $"{filter.GetType().FullName} is the most appropriate sensitivity filter for type {argumentType.FullName}.";
                Logger.Trace(FormattableStringFactory.Create(message));
                return filter.FilterValueForLogging(arg, this.SensitivityLevel, this.CustomSensitivityFlags, format, formatProvider);
            }

            message = $"No sensitivity filter found for type {argumentType.FullName}.";
            Logger.Trace(FormattableStringFactory.Create(message));

            // An IFormattable value gets the format string with a null provider, which for
            // standard types means the current culture.
            if (arg is IFormattable formattable)
                return formattable.ToString(format, null);

            return arg.ToString();
        }
    }
}
