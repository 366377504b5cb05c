/*
 * Creates an InstanceLogger that wraps the library logger for type T and tags its output with the
 * given prefix.
 */
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;

namespace CyviRel.AIVaultAppFramework.Logging
{
    public static class InstanceLoggerFactory
    {
        public static InstanceLogger CreateLogger<T>(string prefix)
        {
            return new InstanceLogger(LogManager.GetLogger<T>(), prefix);
        }
    }
}
