using System;

namespace SolviVio.Configuration.Logging
{
    /// <summary>
    /// Messages are FormattableString, so the format and its arguments reach the logger separately
    /// and are not merged into one string by the caller.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Use this method to scope/open a <see cref="ILoggingContext"/> that will keep track of the
        /// context of something and continuously log your context value as per your <paramref name="value"/>
        /// parameter.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Use <c>using</c> statement to use this method.
        /// </para>
        /// <para>
        /// The <paramref name="value"/> value can contain format parameters that use <c>{Name}</c> syntax. The
        /// parameters and values will added to the <see cref="ILoggingContext.Properties"/>.
        /// </para>
        /// </remarks>
        /// <param name="value">The context key, eg. "Processing invoice {InvoiceNumber}"</param>
        /// <example>
        /// using(_logger.BeginLogContext($"Processing invoice {invoiceNumber}"))
        /// {
        ///    _logger.Trace($"Got invoice XML: {invoiceXml}");
        ///    _logger.Trace($"Invoice DTO is {dto:P}");
        ///    // Add some properties.
        ///    logContext.Properties["OtherValue"] = 2;
        ///    _logger.Log(LogLevel.Debug, "This is a debug message with value: {OtherValue}");        
        /// }
        /// </example>
        /// <returns>The actual logging context that can be manipulated.</returns>
        ILoggingContext BeginLoggingContext(params FormattableString[] value);

        /// <summary>
        /// Use this method to scope/open a <see cref="ILoggingContext"/> that will keep track of the
        /// context of something and continuously log your context value as per your <paramref name="value"/>
        /// parameter and clone the values of the <paramref name="contextToClone"/>.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Use <c>using</c> statement when calling this method.
        /// </para>
        /// <para>
        /// The <paramref name="value"/> value can contain format parameters that use <c>{Name}</c> syntax. The
        /// parameters and values will added to the <see cref="ILoggingContext.Properties"/>.
        /// </para>
        /// <para>
        /// Any values in <paramref name="contextToClone"/> that use <c>{Name}</c> syntax but are <u>not</u>
        /// present in <see cref="ILoggingContext.Properties"/> will be added if subsequently defined
        /// by any messages logged in the context of the new logging context.
        /// </para>
        /// </remarks>
        /// <example>
        /// ILoggingContext logContext;
        /// using(_logger.BeginLogContext(logContext, $"Invoice {invoiceNumber} created")
        /// {
        ///    // Set a value available to the existing context, if it was setup with that name.
        ///    logContext.Properties["InvoiceNumber"] = 3;
        /// }
        /// </example>
        /// <returns>The actual logging context that can be manipulated.</returns>
        ILoggingContext BeginLoggingContext(ILoggingContext contextToClone, params FormattableString[] value);

        /// <summary>
        /// Accepts one or more messages. Each must be an interpolated string, because a plain
        /// string variable does not convert to FormattableString.
        /// </summary>
        void Log(
            LogLevel logLevel,
            params FormattableString[] message);

        /// <summary>
        /// The exception comes before the messages because a params array must be the last
        /// parameter.
        /// </summary>
        void Log(
            Exception exception,
            LogLevel logLevel,
            params FormattableString[] message);

        /// <summary>
        /// Shorthand forms of Log, each with the level named by the method.
        /// </summary>
        void Trace(
            params FormattableString[] message);

        void Debug(
            params FormattableString[] message);
        
        void Info(
            params FormattableString[] message);

        void Warn(
            params FormattableString[] message);

        void Error(
            params FormattableString[] message);

        void Fatal(
            params FormattableString[] message);

        /// <summary>
        /// The same shorthand forms, with an exception attached.
        /// </summary>
        void Trace(
            Exception exception,
            params FormattableString[] message);

        void Debug(
            Exception exception,
            params FormattableString[] message);

        void Info(
            Exception exception,
            params FormattableString[] message);

        void Warn(
            Exception exception,
            params FormattableString[] message);

        void Error(
            Exception exception,
            params FormattableString[] message);

        void Fatal(
            Exception exception,
            params FormattableString[] message);
    }
}
