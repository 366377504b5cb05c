/*
 * Sends NLog events to a native LogWriter for one module and optional context. RegisterForModule
 * adds a uniquely named target to the shared configuration and installs that configuration
 * globally. When NLog initializes the target, it creates the writer and adds a rule of the same
 * name whose minimum level follows the writer's verbosity. Each settings change from the writer
 * recomputes that level and reconfigures existing loggers. Levels are translated both ways between
 * NLog levels and the writer's verbosity levels.
 */
using CyviRel.Native.LoggingHelper;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;

namespace CyviRel.Common.Logging.Logw
{

        [Target("Logw")]
        internal class LogwTarget : TargetWithLayout
        {
            public static string RegisterForModule(LoggingConfiguration configuration, string module, string additionalContextCBN)
            {
#pragma warning disable CA5394 // Do not use insecure randomness
                // We are using GUID only to guarantee uniqueness
                var guid = Guid.NewGuid();
#pragma warning restore CA5394 // Do not use insecure randomness
                string name;
                // Example: module "Net" with no context gives "Logw-Net-" plus the GUID, and with
                // context "Ui" it gives "Logw-Net-Ui-" plus the GUID. This name serves as the
                // target, rule and logger name.
                if (string.IsNullOrEmpty(additionalContextCBN))
                {
                    name = "Logw-" + module + "-" + guid.ToString();
                }
                else
                {
                    name = "Logw-" + module + "-" + additionalContextCBN + "-" + guid.ToString();
                };
                var target = new LogwTarget(module, additionalContextCBN)
                {
                    Name = name,
                    Layout = "${message} (${exception:format=ToString,StackTrace})" // contains message and exception
                };
                configuration.AddTarget(name, target);
                LogManager.Configuration = configuration; // This reconfigures all existing loggers
                return name;
            }

            string module;
            string additionalContextCBN;
            /// <summary>
            /// Null until InitializeTarget runs, and Write rejects events before then.
            /// </summary>
            LogWriter logWriter;

            internal LogwTarget(string module, string additionalContextCBN)
            {
                this.module = module;
                this.additionalContextCBN = additionalContextCBN;
            }

            /// <summary>
            /// Inverse of GetLogVerbosity. For example, Details gives Warn, so the rule passes
            /// Warn, Error and Fatal. Unknown values pass everything from Trace up.
            /// </summary>
            internal LogLevel GetMinLogLevel()
            {
                switch (logWriter.VerbosityLevel)
                {
                    case VerbosityLevel.Default:
                        return LogLevel.Error;
                    case VerbosityLevel.Details:
                        return LogLevel.Warn;
                    case VerbosityLevel.Higher:
                        return LogLevel.Info;
                    case VerbosityLevel.SensitiveData:
                        return LogLevel.Debug;
                    case VerbosityLevel.VeryHigh:
                        return LogLevel.Trace;
                    default:
                        return LogLevel.Trace;
                }
            }

            protected override void InitializeTarget()
            {
                // The writer is created here rather than in the constructor, so it exists only
                // once NLog initializes the target.
                logWriter = LogWriter.Create(module, additionalContextCBN);
                logWriter.SettingsChanged += OnSettingsChanged;
                base.InitializeTarget();
                // Needs the global configuration and Name to be set, which RegisterForModule does
                // before installing the configuration.
                UpdateLoggingRule();
            }

            protected override void CloseTarget()
            {
                // Removes the rule named after this target from the global configuration before
                // the writer is released.
                LogManager.Configuration?.RemoveRuleByName(Name);
                base.CloseTarget();
                logWriter.SettingsChanged -= OnSettingsChanged;
                logWriter.Dispose();
            }

            protected override void FlushAsync(NLog.Common.AsyncContinuation asyncContinuation)
            {
                logWriter.Flush();
                base.FlushAsync(asyncContinuation);
            }

            protected override void Write(LogEventInfo logEvent)
            {
                if (logWriter == null)
                {
                    throw new InvalidOperationException();
                }
                var level = GetLogVerbosity(logEvent.Level);
                string message = RenderLogEvent(this.Layout, logEvent);
                logWriter.Write(MessageCategory.Generic, level, message);
                // Fatal events are flushed at once instead of waiting for a later flush.
                if (logEvent.Level == LogLevel.Fatal)
                {
                    logWriter.Flush();
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    logWriter.Dispose();
                }
                base.Dispose(disposing);
            }

            private void UpdateLoggingRule()
            {
                // The rule shares the target's name, so on later calls it is found and only its
                // levels change, rather than a second rule being added.
                var ownRule = LogManager.Configuration.FindRuleByName(Name);
                if (ownRule != null)
                {
                    ownRule.SetLoggingLevels(GetMinLogLevel(), LogLevel.Fatal);
                }
                else
                {
                    LogManager.Configuration.AddRule(GetMinLogLevel(), LogLevel.Fatal, this, Name);
                }
            }
        
            private void OnSettingsChanged(object sender, LogWriterEventArgs args)
            {
                // Rule levels change under the target's lock. Loggers are reconfigured afterwards,
                // outside the lock, so they pick up the new levels.
                lock (SyncRoot)
                {
                    // CloseTarget may already have run and disposed the writer, so the rule is
                    // left alone.
                    if (!IsInitialized) return; // Target is deinitialized
                    UpdateLoggingRule();
                }

                // Update logging rule status
                LogManager.ReconfigExistingLoggers();
            }

            /// <summary>
            /// Example: Info becomes Higher, which GetMinLogLevel turns back into Info. Any level
            /// not listed falls through to VeryHigh.
            /// </summary>
            private static VerbosityLevel GetLogVerbosity(LogLevel logLevel)
            {
                // Fatal and Error both map to the Default level, so the native writer does not tell
                // them apart.
                if (logLevel == LogLevel.Fatal || logLevel == LogLevel.Error)
                {
                    return VerbosityLevel.Default;
                }
                if (logLevel == LogLevel.Warn)
                {
                    return VerbosityLevel.Details;
                }
                if (logLevel == LogLevel.Info)
                {
                    return VerbosityLevel.Higher;
                }
                if (logLevel == LogLevel.Debug)
                {
                    return VerbosityLevel.SensitiveData;
                }
                if (logLevel == LogLevel.Trace)
                {
                    return VerbosityLevel.VeryHigh;
                }
                return VerbosityLevel.VeryHigh;
            }
        }
}
