using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
    /// <summary>
    /// Log sensitivity filter which can be created from a function (or a lambda, hence the name).
    /// </summary>
    /// <typeparam name="TSupportedType">The supported type to redact.</typeparam>
    /// <remarks>
    /// These types can be reported as default filters for particular types, without them currently having a type of their own.
    /// In future, should we wish to extend them, we can move to derived classes.
    /// </remarks>
    [DoNotAutomaticallyRegister]
    public class LogSensitivityFilterFromLambda<TSupportedType> : LogSensitivityFilterBase<TSupportedType>
    {
        /// <summary>Definition of a method that formats a value for logging.</summary>
        /// <param name="input">The input value.</param>
        /// <param name="level">Max sensitivity being configured.</param>
        /// <param name="flags">Flags that the filter must meet to disclose the value.</param>
        public delegate string ValueFormatter(TSupportedType input, LogSensitivity level, IEnumerable<SensitivityFlag> flags);

        /// <summary>Definition of a method that formats a value for logging.</summary>
        /// <param name="input">The input value.</param>
        /// <param name="level">Max sensitivity being configured.</param>
        /// <param name="flags">Flags that the filter must meet to disclose the value.</param>
        /// <param name="format">The format string to use when outputting the value.</param>
        /// <param name="formatProvider">The custom format provider to use when outputting the value.</param>
        public delegate string ValueFormatterEx(TSupportedType input, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider);

        /// <summary>
        /// Internal implementation of filter.
        /// </summary>
        public ValueFormatterEx ValueProvider { get; }

        /// <inheritdoc />
        protected LogSensitivityFilterFromLambda(ValueFormatter valueProvider)
        {
            // Checked before wrapping because the lambda would otherwise capture null and fail
            // only on first use.
            if (null == valueProvider)
            {
                throw new ArgumentNullException(nameof(valueProvider));
            }

            // Wrap it.
            this.ValueProvider = (input, level, flags, format, formatProvider) => valueProvider.Invoke(input, level, flags);
        }

        /// <inheritdoc />
        protected LogSensitivityFilterFromLambda(ValueFormatterEx valueProvider)
        {
            // Both constructors are protected, so instances come only from FromFunction.
            this.ValueProvider = valueProvider ?? throw new ArgumentNullException(nameof(valueProvider));
        }

        /// <inheritdoc />
        public override string FilterValueForLogging(TSupportedType input, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
            => ValueProvider(input, level, flags, format, formatProvider);

        /// <summary>
        /// Constructs and returns an instance of this class.
        /// </summary>
        /// <param name="valueProvider">Provides value based on provided information.</param>
        /// <returns>The constructed instance.</returns>
        public static ILogSensitivityFilter<TSupportedType> FromFunction(ValueFormatter valueProvider)
            => new LogSensitivityFilterFromLambda<TSupportedType>(valueProvider);

        /// <summary>
        /// Constructs and returns an instance of this class.
        /// </summary>
        /// <param name="valueProvider">Provides value based on provided information.</param>
        /// <returns>The constructed instance.</returns>
        internal static ILogSensitivityFilter<TSupportedType> FromFunction(ValueFormatterEx valueProvider)
            => new LogSensitivityFilterFromLambda<TSupportedType>(valueProvider);
    }
}
