/*
 * Wraps another logger so that every message begins with a fixed prefix. Each Log call flattens
 * its formattable-string parts into one text, prepends the prefix and passes the result on.
 * Contexts begun here are InstanceLoggerContext objects bound to the same prefix, and the filtered
 * targets select messages by that leading prefix.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

using SolviVio.Configuration.Logging;

namespace CyviRel.AIVaultAppFramework.Logging
{
    // ReSharper disable once ClassNeverInstantiated.Global
    /// <summary>
    /// Implements a logger that prefixes its output.
    /// </summary>
    public class InstanceLogger : LoggerBase
    {
        /// <summary>
        /// Written directly before the message with no separator, so any spacing has to be part of
        /// the prefix itself.
        /// </summary>
        private readonly string _prefix;

        internal ILogger BaseLogger { get; }

        /// <summary>
        /// Instantiates a new prefixed logger.
        /// </summary>
        /// <param name="baseLogger">The logger that the instance should write to.</param>
        /// <param name="prefix">The prefix that should be inserted, when generating log strings.</param>
        public InstanceLogger(ILogger baseLogger, string prefix)
        {
            // A null prefix or a null base logger throws ArgumentNullException.
            this._prefix = prefix ?? throw new ArgumentNullException(nameof(prefix));
            this.BaseLogger = baseLogger ?? throw new ArgumentNullException(nameof(baseLogger));
        }

        /// <inheritdoc cref="ILogger.BeginLoggingContext(FormattableString[])"/>
        [SuppressMessage("Documentation", "SA1650:Element documentation should begin with a recognized",
            Justification = "The base class documentation is used.")]
        public override ILoggingContext BeginLoggingContext(params FormattableString[] value)
        {
            return new InstanceLoggerContext(this, _prefix, value);
        }

        /// <inheritdoc cref="ILogger.BeginLoggingContext(ILoggingContext, FormattableString[])"/>
        [SuppressMessage("Documentation", "SA1650:Element documentation should begin with a recognized",
            Justification = "The base class documentation is used.")]
        public override ILoggingContext BeginLoggingContext(ILoggingContext contextToClone, params FormattableString[] value)
        {
            // A given context is cloned onto this logger and the new context is begun from the
            // clone; with no context or a null clone, this logger begins it.
            ILogger logger = contextToClone?.CloneTo(this);
            return (logger ?? this).BeginLoggingContext(value);
        }

        /// <inheritdoc cref="ILogger.Log(LogLevel,FormattableString[])"/>
        [SuppressMessage("Documentation", "SA1650:Element documentation should begin with a recognized",
            Justification = "The base class documentation is used.")]
        public override void Log(LogLevel logLevel, params FormattableString[] message)
        {
            // Each part is formatted with ToString in the current culture, and the parts are
            // joined with single spaces. For example, parts "a" and "b" with prefix "X:" give "X:a
            // b".
            string messageStr = string.Join(" ", message.Select(m => m.ToString()));
            // The text goes in as an argument of a "{0}{1}" format, so braces inside the message
            // are not parsed again as placeholders.
            this.BaseLogger.Log(logLevel, FormattableStringFactory.Create("{0}{1}", this._prefix, messageStr));
        }

        /// <inheritdoc cref="ILogger.Log(Exception,LogLevel,FormattableString[])"/>
        [SuppressMessage("Documentation", "SA1650:Element documentation should begin with a recognized",
            Justification = "The base class documentation is used.")]
        public override void Log(Exception exception, LogLevel logLevel, params FormattableString[] message)
        {
            // The same flattening as the overload above; the exception is passed to the wrapped
            // logger as it is.
            string messageStr = string.Join(" ", message.Select(m => m.ToString()));
            this.BaseLogger.Log(exception, logLevel, FormattableStringFactory.Create("{0}{1}", this._prefix, messageStr));
        }
    }
}
