using CyviRel.Extensibility.Framework.IntelligenceServices;
using System;
using System.Collections.Concurrent;

namespace CyviRel.ExternalConnectors.SmartMigration.Dashboard
{
    /// <summary>
    /// Support class for the custom dashboard panel for the Smart Migration service;
    /// </summary>
    public class SmartMigrationServiceDashboardData
    {
        /// <summary>
        /// Holds a log of items to be displayed in that dashboard.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This forms a full queue: whenever we are about to exceed the maximum number of items, the earliest
        /// item will be removed before the new item is enqueued. This ensures that we maintain a list of
        /// the N most recent items in the queue.
        /// </para>
        /// </remarks>
        public ConcurrentQueue<IntelligenceServiceDashboardMessage> MsgQueue { get; private set; } = new ConcurrentQueue<IntelligenceServiceDashboardMessage>();

        internal string WarningMessage { get; set; }

        internal string ErrorMessage { get; set; }

        /// <summary>
        /// Logs a message 
        /// </summary>
        internal void AddMsg(string msg, uint queueLength)
        {
            // The new length is stored before enqueuing, so this message and all later ones are
            // trimmed to it.
            QueueLength = queueLength;
            AddMsg(msg);
        }

        /// <summary>
        /// Logs a message while the <see cref="QueueLength"/> property is set to a valid value.
        /// </summary>
        internal void AddMsg( string msg )
        {
            MsgQueue.Enqueue(new IntelligenceServiceDashboardMessage(message: msg, dateTime: DateTime.Now));
            // Trimming is not atomic with the enqueue. If several threads add at once, the queue
            // can hold more than QueueLength for a short time, and more items than needed may be
            // dequeued. A QueueLength of 0 empties the queue right away.
            while (MsgQueue.Count > QueueLength)
            {
                MsgQueue.TryDequeue(out _);
            }
        }

        /// <summary>
        /// The maximum number of items in the <see cref="MsgQueue"/>.
        /// </summary>
        internal uint QueueLength { get; private set; } = 50;
    }
}
