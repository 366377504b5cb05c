using System.Collections.Generic;
using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration.Logging
{
    public interface ILogTargetConfiguration
    {
        /// <summary>
        /// The name of the log target.
        /// </summary>
        /// <remarks>
        /// In rare cases, some logging targets may support access by name. Usually,
        /// the log target name is just used for logging of internal logging about
        /// the target itself.
        /// </remarks>
        string Name { get; set; }

        /// <summary>
        /// Whether or not this log target is enabled and should start logging.
        /// </summary>
        bool Enabled { get; set; }

        /// <summary>
        /// The minimum log level that <i>this target</i> will output.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Setting this higher than the minimum log level of the log target configuration
        /// will result in <c>SpecificLogLevelGreater</c> logging targets having to 
        /// filter out some items when they later on were only enabled for a higher
        /// log level than the minimum. These are not likely a good idea when dealing
        /// with logging important details.
        /// </para>
        /// </remarks>
        LogLevel MinimumLogLevel { get; set; }

        /// <summary>
        /// Only a getter is required here, unlike the settable members above.
        /// </summary>
        string TypeName { get; }

        /// <summary>
        /// Returns findings rather than throwing, so callers get every problem at once.
        /// </summary>
        IEnumerable<ValidationFinding> GetValidationFindings();
    }
}
