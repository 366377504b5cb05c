/*
 * A timestamped diagnostic message for the dashboard queue. When no time is given, the local time
 * at construction is used, and ToString puts that time first in the same format the message panel
 * uses.
 */
using System;

namespace CyviRel.Extensibility.Framework.IntelligenceServices
{
    public class IntelligenceServiceDashboardMessage
    {
        public DateTime DateTime { get; private set; }

        public string Message { get; private set; }
        public IntelligenceServiceDashboardMessage(string message) :
            this(message, null)
        { }

        public IntelligenceServiceDashboardMessage(string message, DateTime? dateTime)
        {
            this.DateTime = dateTime ?? DateTime.Now;
            this.Message = message;
        }

        public override string ToString()
        {
            return this.DateTime.ToString("yyyy-MM-ddTHH:mm:ss ") + this.Message;
        }
    }
}
