using CyviRel.Extensibility.Applications;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using SolviVio.Configuration.Logging.NLog.Configuration;
using SolviVio.Configuration.Logging.NLog.Resources;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.ExternalConnectors.SmartClassifier.Logging
{
	/// <summary>
	/// Application-wide logging setup holding one configuration per instance, keyed in Configs.
	/// </summary>
	[DataContract]
	[UsesNLogResourceManager]
	public class ClassifierApplicationLoggingConfiguration
		: NLogLoggingConfiguration
	{
		public Dictionary<string, ClassifierInstanceLoggingConfiguration> Configs { get; set; } = new Dictionary<string, ClassifierInstanceLoggingConfiguration>();

		/// <summary>
		/// Returns all targets of each instance configuration
		/// </summary>
		public override IEnumerable<ILogTargetConfiguration> GetAllLogTargetConfigurations()
		{
			// Yields every target of each instance; null instance entries are skipped.
			foreach (var configPair in Configs)
			{
				if (configPair.Value != null)
				{
					foreach (var configValue in configPair.Value.GetAllLogTargetConfigurations())
					{
						yield return configValue;
					}
				}
			}
		}

		/// <summary>
		/// Returns the enabled targets of all instance configurations
		/// </summary>
		public override IEnumerable<ILogTargetConfiguration> GetEnabledLoggingTargets()
		{
			foreach (var configPair in Configs)
			{
				// Null instance entries are skipped here, as in the method above.
				if (configPair.Value != null)
				{
					foreach (var configValue in configPair.Value.GetEnabledLoggingTargets())
					{
						yield return configValue;
					}
				}
			}
		}

		/// <summary>
		/// Framework loggers are limited to critical messages so they do not flood the instance
		/// logs.
		/// </summary>
		public override IEnumerable<NLogLoggingExclusionRule> GetAllLoggingExclusionRules()
		{
			return new List<NLogLoggingExclusionRule>
			{
				new NLogLoggingExclusionRule{MinimumLogLevelOverride = LogLevel.Fatal, LoggerName = "SolviVio.*"},
				new NLogLoggingExclusionRule{MinimumLogLevelOverride = LogLevel.Fatal, LoggerName = "CyviRel.Extensibility.*"}
			};
		}

		public void UpdateLogConfiguration()
		{
			// Enables the configuration before handing it to the log manager so the targets take
			// effect.
			Enabled = true;
			LogManager.UpdateConfiguration(this);
		}
	}
}
