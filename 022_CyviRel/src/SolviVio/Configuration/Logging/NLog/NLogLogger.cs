/*
 * Adapts logging to NLog: each instance wraps an NLog logger named after the full name of the
 * class it logs for. Every Log and level overload funnels into Log(Type, Exception, LogLevel,
 * FormattableString[]), which builds a FormattableStringLogEventInfo and hands it to NLog with a
 * wrapper type. Contexts are NLogContext objects, themselves NLogLoggers whose Logger points at
 * the logger that began them, so nested contexts form a chain. Events created through a context
 * carry that context, and CloneTo rebuilds a chain on top of another NLogLogger.
 */
using SolviVio.Configuration.Logging.ExtensionMethods;
using SolviVio.Configuration.Logging.NLog.Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Configuration.Logging.NLog
{
	public class NLogLogger
		: LoggerBase, IWrappableLogger
	{
		#region Properties
		protected global::NLog.ILogger InternalLogger { get; set; }

		protected Type LoggerForClassType { get; set; }

		/// <summary>
		/// Default wrapper type passed to NLog when a caller gives none.
		/// </summary>
		protected Type WrapperType { get; set; } = typeof(ILogger);
		#endregion

		#region Constructor
		/// <summary>
		/// Rejects null and non-class types such as interfaces or structs. The NLog logger name is
		/// the type's FullName, e.g. "SolviVio.Core.VaultApplication", which is what category
		/// logger patterns are matched against.
		/// </summary>
		public NLogLogger(Type loggerForClass)
		{ 
			if (null == loggerForClass)
				throw new ArgumentNullException(nameof(loggerForClass));
			if (!loggerForClass.IsClass)
				throw new ArgumentException(string.Format(Exceptions.LoggersCanOnlyBeCreatedForClasses, loggerForClass.FullName));
			InternalLogger = global::NLog.LogManager.GetLogger(loggerForClass.FullName);
			LoggerForClassType = loggerForClass;
		}
		#endregion

		public override ILoggingContext BeginLoggingContext(params FormattableString[] value)
			=> new NLogContext(LoggerForClassType, this, value);

		/// <summary>
		/// With a context to clone, its chain is copied onto this logger and the new context begins
		/// under that copy. With null, the context begins directly on this logger.
		/// </summary>
		public override ILoggingContext BeginLoggingContext(ILoggingContext contextToClone, params FormattableString[] value)
			=> ((ILogger)contextToClone?.CloneTo(this) ?? this).BeginLoggingContext(value);

		public override void Log(LogLevel logLevel, params FormattableString[] message)
			=> Log(WrapperType, logLevel, message);

		public override void Log(Exception exception, LogLevel logLevel, params FormattableString[] message)
			=> Log(WrapperType, exception, logLevel, message);

		public virtual void Log<TWrapperType>(LogLevel logLevel, params FormattableString[] message)
			=> Log<TWrapperType>(null, logLevel, message);

		public virtual void Log<TWrapperType>(Exception exception, LogLevel logLevel, params FormattableString[] message)
			=> Log(typeof(TWrapperType), exception, logLevel, message);

		public virtual void Log(Type wrapperType, LogLevel logLevel, params FormattableString[] message)
			=> Log(wrapperType, null, logLevel, message);

		/// <summary>
		/// The wrapper type falls back from the argument to WrapperType and then to the runtime
		/// type; NLog skips stack frames of that type to find the call site. If InternalLogger is
		/// null, nothing is logged.
		/// </summary>
		public virtual void Log(Type wrapperType, Exception exception, LogLevel logLevel, params FormattableString[] message)
		{
			InternalLogger?.Log(wrapperType ?? WrapperType ?? GetType(), ToLogEventInfo(exception, logLevel, message));
		}

		/// <summary>
		/// The message parts are kept unformatted on the event subclass rather than in the base
		/// Message property.
		/// </summary>
		protected virtual global::NLog.LogEventInfo ToLogEventInfo(Exception exception, LogLevel logLevel, params FormattableString[] message)
			=> new FormattableStringLogEventInfo()
			{
				Level = logLevel.ToNLogLevel(),
				LoggerName = InternalLogger?.Name,
				FormattableStringMessage = message,
				Exception = exception
			};

		protected virtual global::NLog.LogEventInfo ToLogEventInfo(LogLevel logLevel, params FormattableString[] message)
			=> ToLogEventInfo(null, logLevel, message);

		/// <summary>
		/// With no args, a plain event with the raw message is built. With args, e.g. ("Loaded
		/// {0}", [3]), they become a FormattableString and go through the overload above, so
		/// context tagging in NLogContext still applies.
		/// </summary>
		protected virtual global::NLog.LogEventInfo ToLogEventInfo(Exception exception, LogLevel logLevel, string message, params object[] args)
		{
			if ((null == args) || (0 == args.Length))
				return new global::NLog.LogEventInfo()
				{
					Level = logLevel.ToNLogLevel(),
					LoggerName = InternalLogger?.Name,
					Message = message,
					Exception = exception
				};
			return ToLogEventInfo(exception, logLevel, System.Runtime.CompilerServices.FormattableStringFactory.Create(message, args));
		}

		protected virtual global::NLog.LogEventInfo ToLogEventInfo(LogLevel logLevel, string message, object[] args)
			=> ToLogEventInfo(null, logLevel, message, args);

		#region Type-specific interface hooks
		#region Log message (no exception)
		/// <summary>
		/// Level-specific hooks for wrapping loggers; each passes its own wrapper type so the call
		/// site is found outside the wrapper.
		/// </summary>
		public void Trace(Type wrapperType, params FormattableString[] message)
			=> Log(wrapperType, LogLevel.Trace, message);

		public void Debug(Type wrapperType, params FormattableString[] message)
			=> Log(wrapperType, LogLevel.Debug, message);

		public void Info(Type wrapperType, params FormattableString[] message)
			=> Log(wrapperType, LogLevel.Info, message);

		public void Warn(Type wrapperType, params FormattableString[] message)
			=> Log(wrapperType, LogLevel.Warn, message);

		public void Error(Type wrapperType, params FormattableString[] message)
			=> Log(wrapperType, LogLevel.Error, message);

		public void Fatal(Type wrapperType, params FormattableString[] message)
			=> Log(wrapperType, LogLevel.Fatal, message);
		#endregion

		#region Log message (with exception)
		public void Trace(Type wrapperType, Exception exception, params FormattableString[] message)
			=> Log(wrapperType, exception, LogLevel.Trace, message);

		public void Debug(Type wrapperType, Exception exception, params FormattableString[] message)
			=> Log(wrapperType, exception, LogLevel.Debug, message);

		public void Info(Type wrapperType, Exception exception, params FormattableString[] message)
			=> Log(wrapperType, exception, LogLevel.Info, message);

		public void Warn(Type wrapperType, Exception exception, params FormattableString[] message)
			=> Log(wrapperType, exception, LogLevel.Warn, message);

		public void Error(Type wrapperType, Exception exception, params FormattableString[] message)
			=> Log(wrapperType, exception, LogLevel.Error, message);

		public void Fatal(Type wrapperType, Exception exception, params FormattableString[] message)
			=> Log(wrapperType, exception, LogLevel.Fatal, message);
		#endregion
		#endregion

		/// <summary>
		/// Event type carrying the unformatted message parts and, when produced inside a context,
		/// that context.
		/// </summary>
		internal class FormattableStringLogEventInfo
			: global::NLog.LogEventInfo
		{
			public FormattableString[] FormattableStringMessage { get; set; }
			internal NLogContext LoggingContext { get; set; }
		}

		/// <summary>
		/// Context whose Logger is the logger or context that began it. Dispose does nothing, so
		/// leaving a using block releases no state.
		/// </summary>
		internal class NLogContext
			: NLogLogger, ILoggingContext
		{
			#region Constructor
			public NLogContext(Type loggerForClass, ILogger logger, params FormattableString[] message)
				: base(loggerForClass)
			{
				Logger = logger ?? throw new ArgumentNullException(nameof(logger));
				Message = message;
			}
			#endregion

			#region ILoggingContext
			public ILogger Logger { get; private set; }
			public FormattableString[] Message { get; set; }
			#endregion

			#region IDisposable
			public void Dispose()
			{
				// By default we do nothing
				return;
			}
			#endregion

			#region NLogLogger overrides
			/// <summary>
			/// Nesting makes this context the parent of the new one, extending the chain.
			/// </summary>
			public override ILoggingContext BeginLoggingContext(params FormattableString[] value)
				=> new NLogContext(LoggerForClassType, this, value);

			/// <summary>
			/// Tags the event with this context so the chain is reachable from each entry.
			/// </summary>
			protected override global::NLog.LogEventInfo ToLogEventInfo(Exception exception, LogLevel logLevel, params FormattableString[] message)
			{
				var entry = base.ToLogEventInfo(exception, logLevel, message) as FormattableStringLogEventInfo;
				if (null != entry)
					entry.LoggingContext = this;
				return entry;
			}
			#endregion

			#region ILoggingContext
			/// <summary>
			/// Copies the chain: the top copy takes the target's class type, deeper copies take
			/// this context's class type. The walk stops at the first logger that is not a context,
			/// or after 100 steps. Example: A→B→root cloned to X yields A'→B'→X, because the last
			/// copy's parent is replaced by X.
			/// </summary>
			public ILoggingContext CloneTo(ILogger logger)
			{
				if (null == logger)
					throw new ArgumentNullException(nameof(logger));
				if (!(logger is NLogLogger loggerLogger))
					throw new ArgumentException($"{nameof(NLogContext)} can only clone to other {nameof(NLogLogger)}s");

				var contexts = new List<NLogContext>();

				var current = new NLogContext(loggerLogger.LoggerForClassType, Logger, Message);
				contexts.Add(current);

				int infiniteLoopDefenseCounter = 0;
				while ((current.Logger is NLogContext next)
					&& (infiniteLoopDefenseCounter < 100))
				{
					var newNext = new NLogContext(LoggerForClassType, next.Logger, next.Message);
					current.Logger = newNext;
					contexts.Add(newNext);
					current = newNext;
					infiniteLoopDefenseCounter++;
				}

				// Skip if no contexts to clone
				if (false == contexts.Any())
					return null;

				// Point the final context to the new logger 
				contexts.Last().Logger = logger;

				// Return the top context
				return contexts.First();
			}
			#endregion
		}
	}
}
