using System;
using System.Collections.Concurrent;

namespace CyviRel.Extensibility.Framework.IntelligenceServices
{
    /// <summary>
    /// Dashboard data which can be shown for the Intelligence Provider Instances in the VAF Admin Console.
    /// </summary>
    public class IntelligenceServiceDashboardData
    {
        /// <summary>
        /// Get or set the date time when this instance was created.
        /// </summary>
        public DateTime CreatedDateTime { get; private set; }

        /// <summary>
        /// Get or set the most recent access date time.
        /// </summary>
        public DateTime MostRecentAccessDateTime { get; private set; }

        /// <summary>
        /// Get or set the provider instance counter.
        /// </summary>
        public long Counter { get; private set; }

        /// <summary>
        /// Get or set the message queue to be shown.
        /// </summary>
        public ConcurrentQueue<IntelligenceServiceDashboardMessage> MsgQueue { get; private set; }

        /// <summary>
        /// Get or set the queue length. Default is 50.
        /// </summary>
        public uint QueueLength { get; private set; } = 50;

        /// <summary>
        /// Get or set the Average Time of Processing.
        /// </summary>
        public double AvgDuration { get; private set; }

        /// <summary>
        /// Running total of durations, so the average can be worked out again with each call.
        /// Changed only under the lock.
        /// </summary>
        private double sumDuration;

        /// <summary>
        /// Create an instance data.
        /// </summary>
        public IntelligenceServiceDashboardData()
        {
            // The period starts at construction. Local time is used, not UTC, in the same way as
            // the dashboard.
            MsgQueue = new ConcurrentQueue<IntelligenceServiceDashboardMessage>();
            this.CreatedDateTime = DateTime.Now;
            this.MostRecentAccessDateTime = DateTime.Now;
        }

        /// <summary>
        /// Get usage per day.
        /// </summary>
        /// <returns></returns>
        public double UsagePerDay()
        {
            // Less than a day gives the raw count, so a short period does not inflate the rate;
            // for example, 10 tasks after 0.5 days gives 10, not 20, and 30 tasks after 3 days
            // gives 10.
            double days = (DateTime.Now - this.CreatedDateTime).TotalDays;
            return days < 1.0 ? this.Counter : 1.0 * this.Counter / days;
        }

        /// <summary>
        /// Update the Average Duration
        /// </summary>
        public void UpdateAvgDuration(double dur)
        {
            // The sum, counter and average change together under the lock, so the average always
            // matches the counter; for example, durations 2 and 4 give a sum of 6, a count of 2
            // and an average of 3.
            lock (this)
            {
                this.sumDuration += dur;
                this.Counter++;
                this.AvgDuration = this.sumDuration / this.Counter;
                this.MostRecentAccessDateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Add a message with the specified queue length.
        /// </summary>
        /// <param name="msg">The message to add.</param>
        /// <param name="queueLength">The new queue length.</param>
        public void AddMsg(string msg, uint queueLength)
        {
            // The new length applies from now on; if it is shorter, the next trim drops the oldest
            // messages down to it.
            this.QueueLength = queueLength;
            this.AddMsg(msg);
        }

        /// <summary>
        /// Add a message.
        /// </summary>
        /// <param name="msg">The message to add.</param>
        public void AddMsg(string msg)
        {
            // Oldest messages are dropped first. With a length of 0, every added message is
            // removed at once.
            this.MsgQueue.Enqueue(new IntelligenceServiceDashboardMessage(msg));
            // Make sure the queue is not too long.
            while (this.MsgQueue.Count > this.QueueLength)
            {
                // The result is ignored; when another thread emptied the queue first, the loop
                // simply checks the count again.
                this.MsgQueue.TryDequeue(out _);
            }
        }
    }
}
