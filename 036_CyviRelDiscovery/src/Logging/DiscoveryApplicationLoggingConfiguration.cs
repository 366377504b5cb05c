/*
 * Combines the per-instance logging configurations in Configs into one NLog configuration. Targets
 * are gathered by walking each instance, and the exclusion rules limit the framework's own
 * loggers. UpdateLogConfiguration enables the result and passes it to LogManager.
 */
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.Discovery.BatchProcessor.Configuration;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using SolviVio.Configuration.Logging.NLog.Configuration;
using SolviVio.Configuration.Logging.NLog.Resources;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.Logging
{
	[DataContract]
	[UsesNLogResourceManager]
	public class DiscoveryApplicationLoggingConfiguration : NLogLoggingConfiguration
	{
		public Dictionary<string, DiscoveryInstanceLoggingConfiguration> Configs { get; set; } = new Dictionary<string, DiscoveryInstanceLoggingConfiguration>();
		/// <summary>
		/// Yields every target of each instance; null entries in Configs are skipped,
		/// as in GetEnabledLoggingTargets.
		/// </summary>
		public override IEnumerable<ILogTargetConfiguration> GetAllLogTargetConfigurations()
		{
			foreach( var configuration in this.Configs )
			{
				if( configuration.Value != null )
				{
					foreach( var target in configuration.Value.GetAllLogTargetConfigurations() )
					{
						yield return target;
					}
				}
			}
		}

		/// <summary>
		/// Each instance decides which of its targets are enabled; this object's own Enabled flag
		/// is not consulted here.
		/// </summary>
		public override IEnumerable<ILogTargetConfiguration> GetEnabledLoggingTargets()
		{
			foreach( var instance in this.Configs )
			{
				if( instance.Value != null )
				{
					foreach( var target in instance.Value.GetEnabledLoggingTargets() )
					{
						yield return target;
					}
				}
			}
		}

		/// <summary>
		/// A new list is built on each call, raising the minimum level to Info for loggers matching
		/// either pattern.
		/// </summary>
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

		public void UpdateLogConfiguration()
		{
			// Enabled is set before the update so that the configuration passed to LogManager is
			// active; per-instance flags still filter the targets.
			Enabled = true;
			LogManager.UpdateConfiguration( this );
		}
	}
}
