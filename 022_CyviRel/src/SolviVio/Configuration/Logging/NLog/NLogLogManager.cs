using SolviVio.Configuration.Logging.ExtensionMethods;
using SolviVio.Configuration.Logging.NLog.Configuration;
using SolviVio.Configuration.Logging.NLog.Targets;
using SolviVio.Configuration.Logging.Targets;
using MFilesAPI;
using NLog;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace SolviVio.Configuration.Logging.NLog
{
    /// <summary>
    /// Manages logging for NLog.
    /// </summary>
    /// <inheritdoc />
    public class NLogLogManager : LogManagerBase<NLogLoggingConfiguration>
    {
        /// <inheritdoc />
        public override IGlobalContextManager GlobalContext { get; } = new NLogGlobalLogContextManager();

        /// <inheritdoc />
        public override IThreadContextManager ThreadContext { get; } = new NLogThreadContextManager();

        /// <summary>
        /// <para>Contains options related to logging messages to the attached debugger (applicable only when the add-on is run under a vault background operation).</para>
        /// <para>Please note that only new logging rules will consider these settings.</para>
        /// </summary>
        public AttachedDebuggerLoggingSettings AttachedDebuggerLoggingSettings { get; protected set; } = new AttachedDebuggerLoggingSettings();

        /// <summary>
        /// Keeps track of the logger used internally.
        /// </summary>
        private ILogger Logger { get; set; } = new NLogLogger(typeof(NLogLogManager));

        /// <summary>
        /// Default constructor.
        /// </summary>
        public NLogLogManager()
        {
            this.Configuration = new NLogLoggingConfiguration();
        }

        /// <inheritdoc />
        public override void EnableLoggingToAttachedDebugger(AttachedDebuggerLoggingSettings settings = null)
        {
            // Any earlier debugger target is removed first, so repeated calls do not stack
            // duplicate debugger rules.
            this.DisableLoggingToAttachedDebugger();

            // Explicit settings win. Otherwise the previous settings are kept, and a new default
            // is used only if neither exists.
            this.AttachedDebuggerLoggingSettings = settings ?? this.AttachedDebuggerLoggingSettings ?? new AttachedDebuggerLoggingSettings();
            this.LogToAttachedDebugger = true;
            if ( this.AttachedDebuggerLoggingSettings.LaunchDebugger )
                System.Diagnostics.Debugger.Launch();

            // This edits NLog's current configuration in place. If NLog has no configuration yet,
            // the add method throws.
            this.AddDebuggerTargetToConfiguration( global::NLog.LogManager.Configuration );
            global::NLog.LogManager.ReconfigExistingLoggers();
        }

        /// <inheritdoc />
        public override void DisableLoggingToAttachedDebugger()
        {
            this.LogToAttachedDebugger = false;

            this.RemoveDebuggerTargetFromConfiguration( global::NLog.LogManager.Configuration );
            global::NLog.LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// Adds a debugger target to the existing configuration
        /// </summary>
        /// <param name="loggingConfiguration"></param>
        protected void AddDebuggerTargetToConfiguration( global::NLog.Config.LoggingConfiguration loggingConfiguration )
        {
            if ( loggingConfiguration == null )
            {
                throw new ArgumentNullException( nameof( loggingConfiguration ) );
            }

            // If no settings are set, the sensitivity defaults to NotSensitive. The settings are
            // still read directly below, though.
            var sensitivity = this.AttachedDebuggerLoggingSettings?.Sensitivity ?? LogSensitivity.Minimum;

            var debuggerTarget = new DebuggerTarget()
            {
                Name = ( !string.IsNullOrEmpty( this.AttachedDebuggerLoggingSettings.Name ) ? this.AttachedDebuggerLoggingSettings.Name : "AttachedDebuggerTarget" ),
                Layout = NLogLogTargetConfigurationBase.UnescapeNewLinesAndTabs( this.AttachedDebuggerLoggingSettings.Layout,
                    "${longdate}\\t(v${application-version})\\t${logger}\\t${log-context}\\t${level}:\\t${message}${onexception:${newline}${exception:format=ToString:innerformat=ToString:separator=\\r\\n}}" )
            };

            var target = new SensitivityAwareAsyncTargetWrapper( debuggerTarget, sensitivity, this.AttachedDebuggerLoggingSettings.CustomSensitivityFlags );

            var sensitivityExpl = $"{sensitivity}";
            if ( sensitivity == LogSensitivity.Custom )
            {
                var all = this.AttachedDebuggerLoggingSettings.CustomSensitivityFlags ?? new List<SensitivityFlag>();
                sensitivityExpl += $" ({string.Join( ", ", all )})";
            }

            Logger?.DebugFormat( "Adding rule to log to attached debugger {0}-{1}, sensitivity: {2}.",
                AttachedDebuggerLoggingSettings.MinimumLogLevel.ToNLogLevel(), AttachedDebuggerLoggingSettings.MaximumLogLevel.ToNLogLevel(),
                sensitivityExpl );

            // The "*" pattern sends every logger to the debugger within the configured level
            // range.
            loggingConfiguration.AddRule(
                AttachedDebuggerLoggingSettings.MinimumLogLevel.ToNLogLevel(),
                AttachedDebuggerLoggingSettings.MaximumLogLevel.ToNLogLevel(),
                target, "*"
            );
        }

        /// <summary>
        /// Removes attached debugger targets from the provided configuration
        /// </summary>
        /// <param name="loggingConfiguration"></param>
        protected void RemoveDebuggerTargetFromConfiguration( global::NLog.Config.LoggingConfiguration loggingConfiguration )
        {
            if ( loggingConfiguration == null )
                throw new ArgumentNullException( nameof( loggingConfiguration ) );

            // Only targets whose exact type is DebuggerTarget are removed, so subclasses stay.
            // Removal goes through NLog's current configuration, not through the parameter.
            foreach ( var t in loggingConfiguration?.ConfiguredNamedTargets )
            {
                if ( t.GetType() == typeof( DebuggerTarget ) )
                    global::NLog.LogManager.Configuration.RemoveTarget( t.Name );
            }
        }

        /// <inheritdoc />
        public override void Shutdown()
        {
            global::NLog.LogManager.Shutdown();
        }

        /// <inheritdoc />
        public override ILogger GetLogger( Type t ) => new NLogLogger( t );

        /// <inheritdoc />
        public override void UpdateConfiguration( NLogLoggingConfiguration configuration )
        {
            // A null configuration becomes an empty one. This rebuilds the NLog configuration with
            // no targets instead of failing.
            configuration = configuration ?? new NLogLoggingConfiguration();
            this.Configuration = configuration;

            var logMessages = new List<Tuple<LogLevel, FormattableString>>();
            Action<LogLevel, FormattableString> log = (l, s) =>
            {
                // Until NLog has named targets, messages would go nowhere, so they are queued and
                // replayed once the new configuration is active.
                if ( ( global::NLog.LogManager.Configuration?.ConfiguredNamedTargets?.Count ?? 0 ) == 0 )
                    logMessages.Add( new Tuple<LogLevel, FormattableString>( l, s ) );
                else
                    Logger.Log( l, s );
            };

            // Set up our logging configuration.
            var config = new global::NLog.Config.LoggingConfiguration();

            var exclusionRules = configuration.GetAllLoggingExclusionRules()?.ToList()
                ?? new List<NLogLoggingExclusionRule>();
            if ( !exclusionRules.Any() )
                log( LogLevel.Info, $"No logging exclusion rules were configured." );

            if ( configuration.Advanced?.RenderInternalLogMessages == true )
            {
                log( LogLevel.Info, $"Log messages from the framework itself are allowed." );
            }
            else
            {
                // By default, we hide any messages related to our normal internal messages.
                exclusionRules.Add( new NLogLoggingExclusionRule()
                {
                    LoggerName = $"{nameof( SolviVio )}.{nameof( SolviVio.Configuration )}.{nameof( SolviVio.Configuration.Logging )}.*",
                    MinimumLogLevelOverride = LogLevel.Off
                } );
            }
            // Exclusion rules are added before any target rules and are marked final. Matching
            // loggers, from Trace up to one level below the override level, stop at the
            // discarding target and never reach later rules.
            if ( exclusionRules.Any() )
            {
                var target = new NullTarget( "discard-me" );
                foreach ( var rule in exclusionRules )
                {
                    log( LogLevel.Info, $"Adding logging exclusion rule {( global::NLog.LogLevel.Trace )}-{rule.MinimumLogLevelOverride.ToNLogLevel().OneLevelLower()}, logger name: {rule.LoggerName}." );
                    config.AddRule( global::NLog.LogLevel.Trace, rule.MinimumLogLevelOverride.ToNLogLevel().OneLevelLower(), target, rule.LoggerName, true );
                }
            }

            // Handle each target/rule
            foreach ( var targetConfiguration in configuration.GetEnabledLoggingTargets() )
            {
                // Only NLog-specific target configurations can produce an NLog target. Any others
                // are skipped.
                if ( !( targetConfiguration is NLogLogTargetConfigurationBase c ) )
                    continue;

                var target = new SensitivityAwareAsyncTargetWrapper(
                    c.AsNLogTarget(),
                    configuration.Sensitivity,
                    configuration.CustomSensitivityFlags );

                var sensitivity = $"{target.Sensitivity}";
                if ( target.Sensitivity == LogSensitivity.Custom )
                {
                    var all = configuration.CustomSensitivityFlags ?? new List<SensitivityFlag>();
                    sensitivity += $" ({string.Join( ", ", all.Select( f => f.Id ) )})";
                }

                // Set up the configuration depending on the overall logging configuration
                global::NLog.Config.LoggingRule rule = null;

                var minimum = c.MinimumLogLevel.ToNLogLevel();
                // A minimum of Off means the target has no catch-all rule. The rule stays null, so
                // later overrides can only add their own rules and cannot filter it.
                if ( minimum < global::NLog.LogLevel.Off )
                {
                    Logger?.DebugFormat( "Adding logging rule {0}, target: {1}, sensitivity: {2}.",
                        minimum, target.Name, sensitivity );

                    rule = new global::NLog.Config.LoggingRule(
                        loggerNamePattern: "*",
                        minLevel: minimum,
                        maxLevel: global::NLog.LogLevel.Fatal,
                        target: target );
                    config.LoggingRules.Add( rule );
                }

                // Add rules for log level overrides
                var overrides = c.GetLogLevelOverrides().ToList();
                // This runs even without a default rule, so that loggers overridden below Off can
                // still write to this target.
                ProcessLevelOverrides( config, target, rule, minimum, overrides );
            }

            // Should we hook in the attached debugger?
            if ( base.LogToAttachedDebugger )
                AddDebuggerTargetToConfiguration( config );

            // The whole configuration is replaced at once. Existing loggers keep their old rules
            // until they are reconfigured.
            global::NLog.LogManager.Configuration = config;
            global::NLog.LogManager.ReconfigExistingLoggers();

            if ( logMessages.Count > 0 )
            {
                foreach ( var m in logMessages )
                {
                    // The replay rebuilds each message from its already formatted text, so the
                    // logger receives the same text as if it had logged it directly.
                    Logger.Log( m.Item1, FormattableStringFactory.Create( m.Item2.ToString() ) );
                }
            }
        }

        /// <summary>
        /// Processes log level overrides and creates assocated rules
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="target">The target.</param>
        /// <param name="defaultRule">The default rule, which gets filters added so that it doesn't log what the overrides in <paramref name="levelOverrides" /> exclude.</param>
        /// <param name="minLevel">The minimum log level.</param>
        /// <param name="levelOverrides">The override configuration.</param>
        protected void ProcessLevelOverrides( global::NLog.Config.LoggingConfiguration config, global::NLog.Targets.Target target, global::NLog.Config.LoggingRule defaultRule, global::NLog.LogLevel minLevel, List<LoggerLevelOverride> levelOverrides )
        {
            if ( levelOverrides == null )
                return;

            foreach ( var lo in levelOverrides )
            {
                if ( string.IsNullOrEmpty( lo.LoggerPattern ) )
                    continue;

                var overrideLevel = lo.MinimumLogLevel.ToNLogLevel();
                Logger?.TraceFormat( "Processing level override {0}, pattern: {1}, target: {2}.",
                    overrideLevel, lo.LoggerPattern, target.Name );

                // An override below the target's minimum gets its own rule, capped one level under
                // that minimum, so the default rule keeps logging everything from the minimum
                // upward.
                if ( overrideLevel < minLevel )
                {
                    // Create a new logging rule - this should take precedence over any later
                    // rules because they are processed in the order they are defined.
                    var overrideMax = minLevel.OneLevelLower();
                    Logger?.DebugFormat( "Adding override rule {0}-{1}, pattern: {2}, target: {3}.",
                        overrideLevel, overrideMax, lo.LoggerPattern, target.Name );

                    var overrideRule = new global::NLog.Config.LoggingRule(
                        loggerNamePattern: lo.LoggerPattern,
                        minLevel: overrideLevel,
                        maxLevel: overrideMax,
                        target: target );
                    config.LoggingRules.Add( overrideRule );
                }

                // If we're here because of an override, we need to stop the logger from
                // logging so much! LoggingRule.IsLoggingEnabledForLevel returns false if
                // this returns false... therefore we can't just set a new LoggingRule to
                // filter in a narrower range. We need to use the default catch-all rule and
                // add a filter that removes anything that matches our LoggerPattern.
                if ( defaultRule != null && overrideLevel > minLevel )
                {
                    // Filter out any matches for logger names where a level is at the override level or above.
                    var pattern = $"^{Regex.Escape( lo.LoggerPattern ).Replace( "\\*", ".*" ).Replace( "\\?", "." )}$";
                    string conditionExpr;
                    // An Off override drops every event from matching loggers on this target. Any
                    // other level drops only events below that level.
                    if ( overrideLevel == global::NLog.LogLevel.Off )
                    {
                        conditionExpr = $"regex-matches( logger, '{pattern}', 'singleline' )";
                        Logger?.DebugFormat( "Adding override ignore filter pattern: {0}, target: {1}.",
                            lo.LoggerPattern, target.Name );
                    }
                    else
                    {
                        conditionExpr = $"level < LogLevel.{overrideLevel} and " +
                            $"regex-matches( logger, '{pattern}', 'singleline' )";
                        Logger?.DebugFormat( "Adding override ignore filter below {0} pattern: {1}, target: {2}.",
                            overrideLevel, lo.LoggerPattern, target.Name );
                    }

                    var filter = new global::NLog.Filters.ConditionBasedFilter()
                    {
                        Condition = conditionExpr,
                        Action = global::NLog.Filters.FilterResult.Ignore
                    };
                    defaultRule.Filters.Add( filter );
                    // Events that no filter matches must still be logged. This is set every time a
                    // filter is added.
                    defaultRule.FilterDefaultAction = global::NLog.Filters.FilterResult.Log;
                }
            }
        }

        /// <inheritdoc />
        public override void Initialize( Vault vault )
        {
            // Null filters and renderers make the overload below fall back to the defaults.
            this.Initialize( vault, null, null );
        }

        /// <summary>
        /// Initializes the configuration.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="filters">The filters.</param>
        /// <param name="customLayoutRenderers">The custom layout renderers.</param>
        public void Initialize( Vault vault,
            IEnumerable<ILogSensitivityFilter> filters,
            IEnumerable<Type> customLayoutRenderers )
        {
            if ( filters == null )
                filters = this.GetDefaultSensitivityFilters();

            if ( customLayoutRenderers == null )
                customLayoutRenderers = this.GetDefaultCustomLayoutRenderers();

            // This replaces the process-wide filter factory, which affects every logger created
            // afterwards.
            LogSensitivityFilterFactory.Default = new LogSensitivityFilterFactory( filters );

            // The vault is passed along with the renderer types so that vault-related fields can
            // be rendered in layouts.
            global::NLog.Config.ConfigurationItemFactory.Default.LayoutRenderers
                .RegisterDefinitions( vault, customLayoutRenderers );

            var propertiesToExpose = this.GetDefaultCyviRelScopePropertiesForLayout();
            this.ExposeScopePropertiesAsLayoutRenderers( propertiesToExpose );
        }

        /// <summary>
        /// Gets the default list of the sensitivity filters.
        /// </summary>
        /// <returns></returns>
        public virtual List<ILogSensitivityFilter> GetDefaultSensitivityFilters()
        {
            return new List<ILogSensitivityFilter>()
            {
                new SensitivityFilters.LoginAccountLogSensitivityFilter(),
                new SensitivityFilters.LookupLogSensitivityFilter(),
                new SensitivityFilters.LookupsLogSensitivityFilter(),
                new SensitivityFilters.MFIdentifierLogSensitivityFilter(),
                new SensitivityFilters.ObjectVersionAndPropertiesLogSensitivityFilter(),
                new SensitivityFilters.ObjectVersionLogSensitivityFilter(),
                new SensitivityFilters.ObjIdLogSensitivityFilter(),
                new SensitivityFilters.ObjVerLogSensitivityFilter(),
                new SensitivityFilters.PropertyValueLogSensitivityFilter(),
                new SensitivityFilters.SensitiveDataLogSensitivityFilter(),
                new SensitivityFilters.TypedValueLogSensitivityFilter(),
                new SensitivityFilters.UserAccountLogSensitivityFilter(),
                new SensitivityFilters.ValueListItemLogSensitivityFilter()
            };
        }

        /// <summary>
        /// Get a default list of our custom layout renderers.
        /// </summary>
        public virtual List<Type> GetDefaultCustomLayoutRenderers()
        {
            var types = new List<Type>();

            // General
            types.Add( typeof( LayoutRenderers.ContextLayoutRenderer ) );
            types.Add( typeof( LayoutRenderers.VaultGuidLayoutRenderer ) );
            types.Add( typeof( LayoutRenderers.VaultNameLayoutRenderer ) );
            types.Add( typeof( LayoutRenderers.ServerGuidLayoutRenderer ) );

            // Application hosting
            types.Add( typeof( LayoutRenderers.Application.ApplicationGuidLayoutRenderer ) );
            types.Add( typeof( LayoutRenderers.Application.ApplicationNameLayoutRenderer ) );
            types.Add( typeof( LayoutRenderers.Application.ApplicationVersionLayoutRenderer ) );

            return types;
        }

        /// <summary>
        /// Get a default list of the global context properties that we wish to expose via our layout renderers.
        /// </summary>
        public virtual List<string> GetDefaultCyviRelScopePropertiesForLayout()
        {
            return new List<string>
            {
                "mf-activity",
                "mf-event-handler",
                "mf-objver",
                "mf-objid",
                "mf-trans-master",
                "mf-trans-parent",
                "mf-trans-current",
                "mf-user-current",
                "mf-user-session",
                "mf-prop-def",
                "mf-state",
                "mf-transition"
            };
        }

        /// <summary>
        /// Exposes the scope properties as layout renderers.
        /// </summary>
        public virtual void ExposeScopePropertiesAsLayoutRenderers( List<string> names )
        {
            foreach ( var name in names )
            {
                global::NLog.LayoutRenderers.LayoutRenderer.Register(
                    name,
                    ( logEventInfo ) =>
                    {
                        // This is looked up at render time, so a property missing from the current
                        // scope renders as null rather than as an error.
                        if ( global::NLog.ScopeContext.TryGetProperty( name, out var p ) )
                            return p;
                        else
                            return null;
                    }
                );
            }
        }
    }
}
