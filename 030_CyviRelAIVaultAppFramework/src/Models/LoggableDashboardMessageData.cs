using SolviVio.Configuration.Logging;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.AIVaultAppFramework.Helpers;

namespace CyviRel.AIVaultAppFramework.Models
{
    public class LoggableDashboardMessageData : IntelligenceServiceDashboardData
    {
        /// <summary>
        /// Adds the message.
        /// </summary>
        /// <param name="msg">The msg.</param>
        /// <param name="level">Diagnostic logging debug level.</param>
        public void AddMsg(string msg, LogLevel level)
        {
            // The level parameter is accepted but ignored; the message is stored exactly as the
            // base class would store it.
            base.AddMsg(msg);
        }
    }
}
