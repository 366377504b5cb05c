using System.Collections.Generic;
using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration.Logging
{
    public interface ILoggingConfiguration
    {
        string TypeName { get; }

        bool Enabled { get; }

        bool RenderInternalLogs { get; }

        /// <summary>
        /// Sensitivity and CustomSensitivityFlags match the level and flags parameters that
        /// ILogSensitivityFilter.FilterValueForLogging takes.
        /// </summary>
        LogSensitivity Sensitivity { get; }

        IEnumerable<SensitivityFlag> CustomSensitivityFlags { get; }

        /// <summary>
        /// Get <i>all</i> log targets configured on this log configuration.
        /// </summary>
        IEnumerable<ILogTargetConfiguration> GetAllLogTargetConfigurations();

        /// <summary>
        /// Get <i>enabled</i> log targets on this log configuration.
        /// </summary>
        IEnumerable<ILogTargetConfiguration> GetEnabledLoggingTargets();

        IEnumerable<ValidationFinding> GetValidationFindings();
    }
}
