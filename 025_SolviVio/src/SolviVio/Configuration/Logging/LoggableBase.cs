/*
 * Gives each subclass a logger resolved for its runtime type, fetched once at construction.
 */
namespace SolviVio.Configuration.Logging
{
    public abstract class LoggableBase
    {
        public ILogger Logger { get; }

        public LoggableBase()
        {
            Logger = LogManager.GetLogger(GetType());
        }
    }
}
