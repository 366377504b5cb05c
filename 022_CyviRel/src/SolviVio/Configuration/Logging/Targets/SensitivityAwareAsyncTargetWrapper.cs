using System;
using System.Collections.Generic;
using SolviVio.Configuration.Logging.NLog;
using NLog;
using NLog.Common;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace SolviVio.Configuration.Logging.Targets
{
	/// <summary>
	/// Formatter that accounts for sensitivity based on log event sensitivity level and adds formatted context.
	/// </summary>
	public class SensitivityAwareAsyncTargetWrapper
		: AsyncTargetWrapper
	{
		/// <summary>
		/// The sensitivity of this wrapper instance.
		/// </summary>
		public LogSensitivity Sensitivity
		{
			// With no formatter this reports None, although the constructor always sets one.
			get => LogSensitivityCustomFormatter?.SensitivityLevel ?? LogSensitivity.Minimum;
		}

		/// <summary>
		/// The custom sensitivity flags.
		/// </summary>
		public List<SensitivityFlag> CustomSensitivityFlags
		{
			// Returns the formatter's own list, so changes made through this property affect how
			// later events are formatted.
			get => LogSensitivityCustomFormatter?.CustomSensitivityFlags;
		}

		/// <summary>
		/// The underlying formatter implementation for sensitivity.
		/// </summary>
		public LogSensitivityCustomFormatter LogSensitivityCustomFormatter { get; }

		/// <summary>
		/// Creates a new instance of <see cref="SensitivityAwareAsyncTargetWrapper"/>.
		/// </summary>
		/// <param name="wrappedTarget">The NLog target wrapped by this instance.</param>
		/// <param name="sensitivity">The minimum sensitivity to be used in values formatted by this instance.</param>
		/// <param name="customSensitivityFlags">Custom sensitivity flags.</param>
		public SensitivityAwareAsyncTargetWrapper
		(
			Target wrappedTarget,
			LogSensitivity sensitivity,
			IEnumerable<SensitivityFlag> customSensitivityFlags
		)
		{
			// The wrapped target is required; its name is also read below to build this wrapper's
			// name.
			WrappedTarget = wrappedTarget ?? throw new ArgumentNullException(nameof(wrappedTarget));
			// The flags are copied into a new list, so a null enumerable becomes an empty list and
			// later changes to the caller's collection have no effect.
			LogSensitivityCustomFormatter = new LogSensitivityCustomFormatter
			(
				sensitivityLevel: sensitivity,
				customSensitivityFlags: new List<SensitivityFlag>(customSensitivityFlags ?? new SensitivityFlag[0]),
				logSensitivityValueProviderFactory: null
			);

			// Example: a wrapped target named "file" gives "file (wrapped by sensitivity-aware
			// async wrapper)".
			Name = $"{wrappedTarget.Name} (wrapped by sensitivity-aware async wrapper)";
		}

		/// <summary>
		/// Replaces the existing formatted message with one that has respected sensitivity and context.
		/// </summary>
		/// <param name="logEvent"></param>
		/// <remarks>It doesn't matter that this is called on this class only. The async and buffering wrapper don't reset it.</remarks>
		protected override void Write(AsyncLogEventInfo logEvent)
		{
			// Events without a LogEventInfo are dropped and never reach the queue.
			if (logEvent.LogEvent == null)
				return;

			if (logEvent.LogEvent is NLogLogger.FormattableStringLogEventInfo loggingContextWrapper)
			{
				// Targets that share the event each work on their own copy, so each keeps its own text.
				var sharedEvent = logEvent.LogEvent;
				var ownEvent = new LogEventInfo(sharedEvent.Level, sharedEvent.LoggerName, sharedEvent.FormatProvider, sharedEvent.Message, sharedEvent.Parameters, sharedEvent.Exception) { TimeStamp = sharedEvent.TimeStamp };
				if (sharedEvent.HasProperties)
					foreach (var property in sharedEvent.Properties)
						ownEvent.Properties[property.Key] = property.Value;
				if (sharedEvent.StackTrace != null)
					ownEvent.SetStackTrace(sharedEvent.StackTrace, sharedEvent.UserStackFrameNumber);
				logEvent = new AsyncLogEventInfo(ownEvent, logEvent.Continuation);

				// This rebuilds the message from the formattable string so that sensitive
				// arguments are masked at this wrapper's level. It overwrites any earlier Message,
				// and sets it to null when there is no formattable message.
				logEvent.LogEvent.Message = loggingContextWrapper.FormattableStringMessage?.ToString(this.LogSensitivityCustomFormatter);

				// An existing "Context" property is left as it is; without this check
				// Properties.Add would throw on a duplicate key.
				if (loggingContextWrapper.LoggingContext != null
					&& !logEvent.LogEvent.Properties.ContainsKey("Context"))
				{
					var contextMessages = new List<string>();
					var context = loggingContextWrapper.LoggingContext;
					// Walks from the innermost context out through the parent chain; inserting at
					// index 0 puts the outermost context first.
					while (context != null)
					{
						var formattedMessage = context.Message?.ToString(this.LogSensitivityCustomFormatter);
						// Contexts whose message formats to null or empty are skipped, so they add
						// no empty segments.
						if (!string.IsNullOrEmpty(formattedMessage))
							contextMessages.Insert(0, formattedMessage);

						context = context.Logger as SolviVio.Configuration.Logging.NLog.NLogLogger.NLogContext;
					}
					// Stored as a read-only list of strings, which ContextLayoutRenderer joins
					// with its separator.
					logEvent.LogEvent.Properties.Add("Context", contextMessages.AsReadOnly());
				}
			}

			// Forwarding to the base async queue has to happen after formatting, so the queued
			// event already carries the masked text.
			base.Write(logEvent);
		}
	}
}
