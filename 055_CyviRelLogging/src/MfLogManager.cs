/*
 * Turns connection logging into NLog configuration. InitializeLoggingForApplication must run
 * first: it replaces the active configuration with one holding the application-wide meta log and
 * sets the `initialized` flag, and until then every other public method here returns without
 * effect. For each connection, three filtered file targets are added to the live configuration in
 * a subfolder named after the connection. UpdateThreadInformation writes the per-thread
 * MappedDiagnosticsContext values that those filters and the layouts in MfLogLayouts read, so a
 * thread's events reach a connection's files only after its values are set.
 */
using System.Collections.Generic;
using System.IO;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using NLog;
using NLog.Config;
using NLog.Conditions;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace CyviRel.Logging
{
    public static class MfLogManager
    {
        /// <summary>
        /// Set only by InitializeLoggingForApplication and never reset here.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Base folder for per-connection subfolders; null until application initialization runs,
        /// which is one reason the connection methods check `initialized` first.
        /// </summary>
        private static string rootLogFolder;

        /// <summary>
        /// The member name, not the number, is interpolated into target and file names, e.g.
        /// "conn1_Usage" and "conn1_Indexing".
        /// </summary>
        private enum ActivityType
        {
            Usage = 0,
            Indexing = 1
        }

        /// <summary>
        /// Initializes logging for an external repository application. 
        /// </summary>
        /// <param name="rootFolder">Path for the logging root folder. Logs for individual connections are added in subfolders based on the connection
        /// id.</param>
        public static void InitializeLoggingForApplication(string rootFolder)
        {
            rootLogFolder = rootFolder;

            // A fresh configuration is built on each call, so re-initializing discards any
            // per-connection targets added to the previous one.
            LoggingConfiguration loggingConfig = new LoggingConfiguration();

            // On this empty configuration the "MetaLog" lookup inside finds nothing, so the meta
            // target is always added here.
            ConfigureMetaLogging(rootLogFolder, loggingConfig);

            LogManager.Configuration = loggingConfig;
            // Loggers created before this call keep their old rules until reconfigured.
            LogManager.ReconfigExistingLoggers();

            initialized = true;
            // MetricTracker.StartTracking and StopTracking return early while this is false.
            MetricTracker.EnableTracking = true;
        }

        /// <summary>
        /// Initializes logging for an external repository application. 
        /// </summary>
        /// <param name="applicationContext"> External Repository application context from which the logging function
        /// deduces application's path for logging folder.</param>
        public static void InitializeLoggingForApplication(IApplicationContext applicationContext)
        {
            // Derives the root folder from the context's TempPath and delegates to the string
            // overload.
            InitializeLoggingForApplication(GetPathToLogRootFromTempPathForVault(applicationContext));
        }

        /// <summary>
        /// Add a logger for a new connection. Creates two activity loggers (usage and indexing) and one error logger.
        /// The connection id is used to separate the log files between different connections.
        /// </summary>
		/// <param name="connectionInfo">Logging information given when a new connection is created. See <see cref="ConnectionLoggingInfo"/>.</param>
        public static void InitializeLoggingForNewConnection(ConnectionLoggingInfo connectionInfo)
        {
            // Without this check rootLogFolder would still be null when the log path is built
            // below.
            if (!initialized)
            {
                return;
            }

            // Example: root "C:\Logs\App" and name "conn1" give files conn1_Usage.log,
            // conn1_Indexing.log and conn1_Errors.log under "C:\Logs\App\conn1".
            string logPathToUse = Path.Combine(rootLogFolder, connectionInfo.ConnectionName);

            // These add to LogManager.Configuration in place; each helper skips a target whose
            // name already exists, so repeated calls for the same connection add no duplicates.
            ConfigureActivityLogging(logPathToUse, connectionInfo.ConnectionName, ActivityType.Usage, LogManager.Configuration);
            ConfigureActivityLogging(logPathToUse, connectionInfo.ConnectionName, ActivityType.Indexing, LogManager.Configuration);
            ConfigureErrorLogging(logPathToUse, connectionInfo.ConnectionName, LogManager.Configuration);

            // NLog's MappedDiagnosticsContext is per thread, so only the calling thread's values
            // are cleared; UpdateThreadInformation or a LoggingScope must set them again before
            // events are routed.
            MappedDiagnosticsContext.Clear();

            LogManager.ReconfigExistingLoggers();

            MetricTracker.EnableTracking = true;
        }
        
        /// <summary>
        /// Remove an attached logging target for a connection. This disables logging for the connection.
        /// </summary>
        /// <param name="connectionId">The connection name to remove the logging target from.</param>
        public static void UninitializeLoggingForConnection(string connectionId)
        {
            if (!initialized)
            {
                return;
            }

            if (LogManager.Configuration == null)
            {
                return;
            }

            // Clean a registered target.
            HashSet<string> targetNames = new HashSet<string>()
            {
                $"{connectionId}_{ActivityType.Usage}",
                $"{connectionId}_{ActivityType.Indexing}",
                $"{connectionId}_Errors"
            };

            foreach (var targetName in targetNames)
            {
                LogManager.Configuration.RemoveTarget(targetName);
            }

            MappedDiagnosticsContext.Clear();
            LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// Updates the thread state with information about the connection, authentication reason and external username. This is typically
        /// done when a connection has been created.
        /// </summary>
        /// <param name="info">Connection logging information.</param>
        public static void UpdateThreadInformation(ConnectionLoggingInfo info)
        {
            if (!initialized)
            {
                return;
            }

            // Every key is either set or removed, so values left by an earlier connection on the
            // same thread do not carry over into this one.
            if (info.ConnectionName != null)
            {
                MappedDiagnosticsContext.Set("connectionId", info.ConnectionName);
            }
            else
            {
                MappedDiagnosticsContext.Remove("connectionId");
            }
            if (info.AuthenticationReason.HasValue)
            {
                // Renders the enum name, e.g. "Default", which the indexing filter compares
                // against AuthenticationReason.Default.
                MappedDiagnosticsContext.Set("authenticationReason", info.AuthenticationReason.ToString());
            }
            else
            {
                MappedDiagnosticsContext.Remove("authenticationReason");
            }

            if (info.AuthProviderName != null)
            {
                MappedDiagnosticsContext.Set("authProvider", info.AuthProviderName);
            }
            else
            {
                MappedDiagnosticsContext.Remove("authProvider");
            }

            if (info.ExternalUsername != null)
            {
                MappedDiagnosticsContext.Set("username", info.ExternalUsername);
            }
            else
            {
                MappedDiagnosticsContext.Remove("username");
            }

            // An app-only session sets clientId and has no username, so the session layout shows
            // the client id in place of the provider and user.
            if (info.ClientId != null)
            {
                MappedDiagnosticsContext.Set("clientId", info.ClientId);
            }
            else
            {
                MappedDiagnosticsContext.Remove("clientId");
            }
        }

        /// <summary>
        /// Gets the logs root path. To be used with the context parameter from the application lifecyle functions
        /// <see cref="CyviRel.Extensibility.ExternalRepositories.ExternalRepositoryAccessFactory.ApplicationInitialize(CyviRel.Extensibility.Applications.IApplicationContext)"/>
        /// and <see cref="CyviRel.Extensibility.ExternalRepositories.ExternalRepositoryAccessFactory.ApplicationUninitialize(CyviRel.Extensibility.Applications.IApplicationContext)"/>.
        /// </summary>
        /// <param name="applicationContext">External Repository application context</param>
        /// <returns>Path for the logging root folder</returns>
        public static string GetPathToLogRootFromTempPathForVault(IApplicationContext applicationContext)
        {
            string logPath = applicationContext.TempPath;

            // Example: TempPath "A\B\C\D\E\F\G" climbs to "A\B", giving "A\B\Logs\<application
            // name>".
            for (int i = 0; i < 5; i++)
            {
                // move up in directory tree to desired location
                logPath = Directory.GetParent(logPath).FullName;
            }

            return Path.Combine(logPath, "Logs", applicationContext.Name);
        }

        private static void ConfigureMetaLogging(string logFolderPath, LoggingConfiguration loggingConfig)
        {
            // The wrapper created below carries this name, so a configuration that already has it
            // is left unchanged.
            Target logTarget = loggingConfig.FindTargetByName("MetaLog");

            if (logTarget != null)
            {
                return;
            }
            
            // Writes application.log directly in the root folder rather than in a connection
            // subfolder.
            logTarget = ConfigureFileTarget(logFolderPath, "application", MfLogLayouts.BaseInfoLayout);

            // Passes only events whose "meta" event property renders containing "True"; the
            // activity filters exclude the same events, so meta events go here rather than into a
            // connection's activity files.
            ConditionExpression condition = ConditionParser.ParseExpression("contains('${event-properties:item=meta}', 'True')");

            logTarget = new FilteringTargetWrapper("MetaLog", logTarget, condition);

            loggingConfig.AddTarget(logTarget);
            // The rule matches every logger at every level; which events are written is decided
            // solely by the wrapper's condition.
            loggingConfig.LoggingRules.Add(new LoggingRule("*", LogLevel.Trace, logTarget));
        }

        private static void ConfigureActivityLogging(string logFolderPath, string connectionId, ActivityType activity, LoggingConfiguration loggingConfig)
        {
            string logTargetName = $"{connectionId}_{activity}";

            Target logTarget = loggingConfig.FindTargetByName(logTargetName);

            if (logTarget != null)
            {
                return;
            }

            logTarget = ConfigureFileTarget(logFolderPath, logTargetName, MfLogLayouts.DetailedInfoLayout);

            // The filter restricts this target to events from its own connection and activity
            // type.
            ConditionExpression condition = CreateConditionForActivityLogging(connectionId, activity);

            logTarget = new FilteringTargetWrapper(logTargetName, logTarget, condition);

            loggingConfig.AddTarget(logTarget);
            loggingConfig.LoggingRules.Add(new LoggingRule("*", LogLevel.Trace, logTarget));
        }

        private static void ConfigureErrorLogging(string logFolderPath, string connectionId, LoggingConfiguration loggingConfig)
        {
            string logTargetName = $"{connectionId}_Errors";

            Target logTarget = loggingConfig.FindTargetByName(logTargetName);

            if (logTarget != null)
            {
                return;
            }

            logTarget = ConfigureFileTarget(logFolderPath, logTargetName, MfLogLayouts.ErrorInfoLayout);

            // Single quotes are doubled to escape them inside the NLog string literal, e.g. "o'k"
            // becomes 'o''k'.
            ConditionExpression condition = ConditionParser.ParseExpression($"equals('${{mdc:item=connectionId}}', '{connectionId.Replace("'", "''")}')");

            logTarget = new FilteringTargetWrapper(logTargetName, logTarget, condition);

            loggingConfig.AddTarget(logTarget);
            // Unlike the activity targets, this rule starts at Error, so only Error and Fatal
            // events from the connection reach it.
            loggingConfig.LoggingRules.Add(new LoggingRule("*", LogLevel.Error, logTarget));
        }

        private static ConditionExpression CreateConditionForActivityLogging(string connectionId, ActivityType activity)
        {
            // Only the connectionId MDC value ties an event to a connection, so events logged from
            // a thread without it match no connection's target.
            var conditionForConnectionId = $"equals('${{mdc:item=connectionId}}', '{connectionId.Replace("'", "''")}')";

            var conditionForAuthenticationReason = $"equals('${{mdc:item=authenticationReason}}', '{AuthenticationReason.Default}')";
            var conditionForNotLoggingMeta = "not contains('${event-properties:item=meta}', 'True')";

            // Indexing keeps "reason equals Default" and Usage gets its negation, so a
            // connection's non-meta events go to exactly one of the two: with reason "Default"
            // they go to Indexing, with any other or no value (rendered empty) to Usage.
            if (activity != ActivityType.Indexing)
            {
                conditionForAuthenticationReason = $"not {conditionForAuthenticationReason}";
            }

            var activityLoggingConditions = conditionForConnectionId + " and " +
                conditionForAuthenticationReason + " and " +
                conditionForNotLoggingMeta;

            return ConditionParser.ParseExpression(activityLoggingConditions);
        }

        private static FileTarget ConfigureFileTarget(string logDirectory, string fileBaseName, string layout)
        {
            string logFile = Path.Combine(logDirectory, fileBaseName + ".log");

            // "{#}" is NLog's archive placeholder, replaced by the archive date because numbering
            // is Date.
            string archiveFile = Path.Combine(logDirectory, fileBaseName + "_{#}.log");

            // Archives daily and keeps seven archives; CreateDirs creates the connection subfolder
            // on first write.
            FileTarget fileTarget = new FileTarget
            {
                FileName = logFile,

                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveNumbering = ArchiveNumberingMode.Date,
                ArchiveFileName = archiveFile,
                MaxArchiveFiles = 7,

                CreateDirs = true,
                KeepFileOpen = true,

                OpenFileCacheTimeout = 30,
                ConcurrentWrites = true
            };

            // The layout string is parsed into an NLog layout here.
            fileTarget.Layout = Layout.FromString(layout);

            return fileTarget;
        }
    }
}
