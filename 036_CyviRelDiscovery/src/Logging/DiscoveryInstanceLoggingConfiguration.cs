/*
 * Holds the logging settings of one discovery instance, with a default target and a dashboard
 * target. The constructor ties both targets to the instance id. Target lists honour the instance's
 * Enabled flag, and the exclusion rules match the application-level ones.
 */
using CyviRel.AIVaultAppFramework.Logging;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using SolviVio.Configuration.Logging.NLog.Resources;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.Logging
{
	[DataContract]
	[UsesNLogResourceManager]

	public class DiscoveryInstanceLoggingConfiguration : MultiInstanceNLogConfiguration
	{
		public DiscoveryInstanceLoggingConfiguration( string instanceId ) : base()
		{
			// The default target is tagged with the instance id, and the dashboard target filters
			// by that same id.
			this.DefaultTargetConfiguration.InstanceId = instanceId;
			this.DashboardTargetConfiguration.FilterString = instanceId;
		}

		public override IEnumerable<ILogTargetConfiguration> GetAllLogTargetConfigurations()
		{
			yield return DefaultTargetConfiguration;
			yield return DashboardTargetConfiguration;
		}

		/// <summary>
		/// No targets are returned while the instance is disabled; otherwise each target is
		/// returned only if its own flag is set.
		/// </summary>
		public override IEnumerable<ILogTargetConfiguration> GetEnabledLoggingTargets()
		{
			if( Enabled )
			{
				if( this.DefaultTargetConfiguration.Enabled )
				{
					yield return DefaultTargetConfiguration;
				}
				if( this.DashboardTargetConfiguration.Enabled )
				{
					yield return DashboardTargetConfiguration;
				}
			}

		}

		public override IEnumerable<NLogLoggingExclusionRule> GetAllLoggingExclusionRules() => new List<NLogLoggingExclusionRule>
		{
			new NLogLoggingExclusionRule
			{
				MinimumLogLevelOverride = LogLevel.Info,
				LoggerName = "SolviVio.*"
			},
			new NLogLoggingExclusionRule
			{
				MinimumLogLevelOverride = LogLevel.Info,
				LoggerName = "CyviRel.Extensibility.*"
			},
		};
	}
}
