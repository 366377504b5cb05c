/*
 * Builds the per-instance logging configuration. It tags the default target with the instance id
 * and filters the dashboard target on it. Lookups return both targets, or only those enabled when
 * the whole configuration is enabled. Two exclusion rules set a Fatal minimum-level override for
 * framework logger name patterns.
 */
using CyviRel.AIVaultAppFramework.Logging;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using SolviVio.Configuration.Logging.NLog.Configuration;
using SolviVio.Configuration.Logging.NLog.Resources;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ExternalConnectors.SmartClassifier.Logging
{
	[DataContract]
	[UsesNLogResourceManager]
	public class ClassifierInstanceLoggingConfiguration
		: MultiInstanceNLogConfiguration
	{
		/// <summary>
		/// Both targets are tied to this instance id, so each instance's logs stay separate.
		/// </summary>
		public ClassifierInstanceLoggingConfiguration(string instanceId)
		{
			DefaultTargetConfiguration.InstanceId = instanceId;
			DashboardTargetConfiguration.FilterString = instanceId;
		}

		public override IEnumerable<ILogTargetConfiguration> GetAllLogTargetConfigurations()
		{
			yield return DefaultTargetConfiguration;
			yield return DashboardTargetConfiguration;
		}

		/// <summary>
		/// If the configuration itself is disabled, this yields nothing, even when the individual
		/// targets are enabled.
		/// </summary>
		public override IEnumerable<ILogTargetConfiguration> GetEnabledLoggingTargets()
		{

			if (Enabled)
			{
				if (DefaultTargetConfiguration.Enabled)
				{
					yield return DefaultTargetConfiguration;
				}
				if (DashboardTargetConfiguration.Enabled)
				{
					yield return DashboardTargetConfiguration;
				}
			}
		}

		public override IEnumerable<NLogLoggingExclusionRule> GetAllLoggingExclusionRules()
		{
			return new List<NLogLoggingExclusionRule>
			{
				new NLogLoggingExclusionRule{MinimumLogLevelOverride = LogLevel.Fatal, LoggerName = "SolviVio.*"},
				new NLogLoggingExclusionRule{MinimumLogLevelOverride = LogLevel.Fatal, LoggerName = "CyviRel.Extensibility.*"}
			};
		}
	}
}
