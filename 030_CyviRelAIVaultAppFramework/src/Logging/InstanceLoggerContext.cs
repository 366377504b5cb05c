/*
 * A logger that wraps another logger and puts its own context message before every entry. Each Log
 * call joins the context messages, a newline, the prefix and the incoming messages, then hands the
 * result to the wrapped logger. That logger may itself be a context, so nested contexts build a
 * chain in which the outermost context's text comes first. BeginLoggingContext adds a link to the
 * chain, and CloneTo copies the chain onto a different end logger.
 */
using SolviVio.Configuration.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.AIVaultAppFramework.Logging
{
    internal class InstanceLoggerContext : InstanceLogger, ILoggingContext
    {
        public ILogger Logger { get; private set; }
        public FormattableString[] Message { get; set; }

        public string Prefix { get; set; }

        public InstanceLoggerContext(ILogger logger, string prefix, params FormattableString[] message) : base(logger, prefix)
        {
            this.Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.Message = message;
            this.Prefix = prefix ?? throw new ArgumentNullException(nameof(prefix));
        }

        /// <summary>
        /// Nothing is held that needs releasing, so disposing leaves the wrapped logger untouched.
        /// </summary>
        public void Dispose()
        {
        }
        public override void Log(LogLevel logLevel, params FormattableString[] message)
        {
            // Messages are joined with spaces; context ["A","B"], prefix "[p] " and message ["x"]
            // give "A B", a newline, then "[p] x".
            var incomingMessages = string.Join(" ", message.Select(m => m.ToString()));
            var contextMessage = string.Join(" ", Message.Select(m => m.ToString()));
            Logger.Log(logLevel, $"{contextMessage}{Environment.NewLine}{Prefix}{incomingMessages}");
        }

        public override void Log(Exception exception, LogLevel logLevel, params FormattableString[] message)
        {
            var incomingMessages = string.Join(" ", message.Select(m => m.ToString()));
            var contextMessage = string.Join(" ", Message.Select(m => m.ToString()));
            Logger.Log(exception, logLevel, $"{contextMessage}{Environment.NewLine}{Prefix}{incomingMessages}");
        }

        public override ILoggingContext BeginLoggingContext(params FormattableString[] value)
        {
            // The new context wraps this one, so its line is written after this context's message
            // once the call passes down the chain.
            return new InstanceLoggerContext(this, Prefix, value);
        }
        /// <summary>
        /// Copies each link while walking down through Logger (at most 100 nested links after the
        /// first), then points the last copy at the given logger; the original chain keeps its own
        /// loggers because only the copies are relinked.
        /// </summary>
        public ILoggingContext CloneTo(ILogger logger)
        {
            List<InstanceLoggerContext> instanceLoggerChain = new();
            var newInstanceLogger = new InstanceLoggerContext(this.Logger, Prefix, this.Message);
            instanceLoggerChain.Add(newInstanceLogger);
            var safteyCheck = 0;
            while(newInstanceLogger.Logger is InstanceLoggerContext nested && safteyCheck < 100)
            {
                var cloneNested = new InstanceLoggerContext(nested.Logger, nested.Prefix, nested.Message);
                newInstanceLogger.Logger = cloneNested;
                instanceLoggerChain.Add(cloneNested);
                newInstanceLogger = cloneNested;
                safteyCheck++;
            }
            if (!instanceLoggerChain.Any())
                return null;

            // A null logger throws here, after the copies are already built.
            instanceLoggerChain.Last().Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            return instanceLoggerChain.First();
        }
    }
}
