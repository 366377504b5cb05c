using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog.Configuration;
using SolviVio.Configuration.Logging.Targets;

namespace CyviRel.NewOutlook.VaultApplication.Configuration
{
    /// <summary>
    /// The application's logging: its one log target, as the logging manager's configuration.
    /// </summary>
    public class LoggingConfiguration
    {
        private readonly DefaultTargetConfiguration defaultTarget;

        public LoggingConfiguration(DefaultTargetConfiguration defaultTarget)
        {
            this.defaultTarget = defaultTarget;
        }

        public ILoggingConfiguration GetLoggingConfiguration()
        {
            return new NLogLoggingConfiguration { DefaultTargetConfiguration = defaultTarget ?? new DefaultTargetConfiguration() };
        }
    }
}
