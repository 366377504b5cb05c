using SolviVio.Configuration.Logging;

namespace CyviRel.AIVaultAppFramework.Helpers
{
    /// <summary>
    /// Delegate for adding a message.
    /// </summary>
    [System.Obsolete("Use NLog targets instead.")]
    public delegate void AddMsgDelegate(string msg, LogLevel logLevel = LogLevel.Debug);
}
