/*
 * Keeps the Aino request events shown on the dashboard and shares them with other servers through
 * the vault's shared-settings named value storage. LogEvent adds each new event, newest first, to
 * both a local pending list and the display list. An hourly timer, and Dispose, flush the pending
 * list into storage: the code merges it with the stored list and writes it back only if storage is
 * unchanged since it was read, retrying on failure. Refresh reloads the display list from storage
 * at most every five minutes, and only when the newest stored event differs from the last one
 * seen. Every merge drops events older than RequestPerDayQueueLength + 1 days.
 */
using CyviRel.Aino.Model;
using SolviVio.Common;
using SolviVio.Configuration.Logging;
using SolviVio.MultiserverMode;
using MFilesAPI;
using Newtonsoft.Json;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace CyviRel.Aino.Dashboard
{
    public class AinoDashboardData : IDisposable
    {
        private readonly ILogger logger;
        private readonly Timer writeToNvsTimer;
        /// <summary>
        /// Guards the pending and display lists against LogEvent calls racing the timer-driven
        /// write.
        /// </summary>
        private readonly object eventsLock = new object();
        private bool disposed;
        private static readonly TimeSpan writeToNvsTimerInterval = TimeSpan.FromMinutes(60);
        private static readonly TimeSpan readFromNvsTimerInterval = TimeSpan.FromMinutes(5);
        public Vault Vault { get; }
        public string Namespace { get; }
        /// <summary>
        /// With 7, merges keep events from the last 8 days.
        /// </summary>
        public static int RequestPerDayQueueLength { get; private set; } = 7;
        public ServerConnectionStatus ConnectionStatus { get; set; }
        public Tuple<long?, DateTimeOffset?> EmbeddingStatus { get; set; }
        public IList<AinoEvent> EventsToDisplay { get; private set; }
        /// <summary>
        /// Holds only events logged on this server that are not yet written, newest at index 0. A
        /// write removes entries from the end.
        /// </summary>
        public IList<AinoEvent> EventsToWriteToNvs { get; private set; }
        public DateTime LastSyncedDate { get; private set; }
        /// <summary>
        /// Id of the first (newest) stored event at the last sync. It stays null until the first
        /// read, which forces that read to load.
        /// </summary>
        public string LastReadEventId { get; private set; }

        public IList<AinoEvent> NvsEvents
        {
            get
            {
                // Storage is read fresh on each access. The empty list is the default passed in
                // for when storage has no value.
                return SharedSettingsHelper.Get(Vault, Namespace, nameof(NvsEvents), (IList<AinoEvent>) new List<AinoEvent>());
            }
        }

        public AinoDashboardData(Vault vault, string applicationNamespace)
        {
            Vault = vault;
            Namespace = applicationNamespace;
            logger = LogManager.GetLogger(typeof(AinoDashboardData));
            EventsToWriteToNvs = new List<AinoEvent>();
            // Loads the display list before the timer starts, so LogEvent has a display list to
            // insert into.
            RefreshEventsForDisplay();

            writeToNvsTimer = new Timer(writeToNvsTimerInterval.TotalMilliseconds);
            this.writeToNvsTimer.Elapsed += WriteEventsToNvsEventHandler;
            this.writeToNvsTimer.AutoReset = true;
            // AutoReset makes the write repeat every 60 minutes rather than run once.
            this.writeToNvsTimer.Enabled = true;
        }

        public void LogEvent(AinoRequestType requestType, DateTime timestamp)
        {
            logger.Info(
                $"Adding Aino event to the events.");
            AinoEvent ainoEvent = new AinoEvent(requestType, timestamp);
            lock (eventsLock)
            {
                // Events to write to NVS will only contain local events
                EventsToWriteToNvs.Insert(0, ainoEvent);
                // While Events to display will contain events from NVS as well
                EventsToDisplay.Insert(0, ainoEvent);
            }
        }

        public void Refresh()
        {
            logger.Info(
                $"Checking if read refresh interval has passed.");
            // Throttles storage reads: with the 5-minute interval, calls within 5 minutes of the
            // last sync return without reading.
            if (DateTime.UtcNow - LastSyncedDate > readFromNvsTimerInterval)
            {
                logger.Info(
                    $"Refreshing the dashboard data from NVS.");
                RefreshEventsForDisplay();
            }
        }
        
        private void RefreshEventsForDisplay()
        {
            IList<AinoEvent> nvsEvents = NvsEvents;
            var latestEventId = nvsEvents.Any() ? nvsEvents.First().Id : string.Empty;
            logger.Trace($"Last event from the NVS has Id: {latestEventId}");
            // An unchanged newest id means nothing new was stored. The sync time is still updated,
            // so the next read waits another 5 minutes.
            if (LastReadEventId != null && latestEventId == LastReadEventId)
            {
                logger.Info(
                    $"No new events found in NVS.");
                LastSyncedDate = DateTime.UtcNow;
                return;
            }
            EventsToDisplay = nvsEvents;
            logger.Info(
                $"Combining local events with NVS events for display.");
            // Local pending events go in front of the stored ones because they are not yet in
            // storage and would otherwise drop off the display until written.
            EventsToDisplay = MergeAndTruncateOldEvents(EventsToWriteToNvs, EventsToDisplay);
            logger.Info(
                $"Updating last synced timestamp and Event Id.");
            LastSyncedDate = DateTime.UtcNow;
            LastReadEventId = latestEventId;

        }

        /// <summary>
        /// Any exception is dropped so the timer keeps firing, and the next tick tries the write
        /// again.
        /// </summary>
        public void WriteEventsToNvsEventHandler(Object sender, ElapsedEventArgs e)
        {
            try
            {
                this.WriteEventsToNvs();
            }
            catch { }
        }

        public void WriteEventsToNvs()
        {
            logger.Info(
                $"Checking if there is any events to write to NVS.");
            if (EventsToWriteToNvs.Any())
            {
                // Stays empty when storage has no events entry, so the merge then holds only the
                // pending events.
                IList<AinoEvent> oldList = new List<AinoEvent>();
                IList<AinoEvent> newList;
                int retryLimit = 2;
                // Polly retries any exception up to 2 more times, 30 seconds apart, so one write
                // makes at most 3 attempts. ExecuteAndCapture returns the last exception in the
                // result instead of throwing it.
                PolicyResult result = Policy
                    .Handle<Exception>()
                    .WaitAndRetry(retryLimit,
                                  _ => TimeSpan.FromSeconds(30),
                                  (exception, timeSpan, retryCount, context) =>
                                  {
                                      logger.Warn(exception,
                                          $"Error: {exception.Message} while writing ",
                                          $"{nameof(NvsEvents)} to the NVS, attempt {retryCount}.");
                                  }
                                 )
                    .ExecuteAndCapture(() =>
                    {
                        NamedValues sharedSettingsNvsCopy =
                            Vault.NamedValueStorageOperations.GetNamedValues(
                                MFNamedValueType.MFSharedSettingsNamedValues, $"{Namespace}.SharedSettings");
                        // The untouched clone is the revision passed to
                        // SetNamedValuesIfUnmodified, so the write depends on the store still
                        // matching what was read here. An exception from that call leads to a
                        // retry that reads and merges again.
                        NamedValues sharedSettingsNvsRevision = sharedSettingsNvsCopy.Clone();
                        if (sharedSettingsNvsCopy.Contains(nameof(NvsEvents)))
                        {
                            oldList = JsonConvert.DeserializeObject<IList<AinoEvent>>(
                                (string)sharedSettingsNvsCopy[nameof(NvsEvents)]);
                        }
                        List<AinoEvent> pending;
                        lock (eventsLock)
                        {
                            // A snapshot is merged so LogEvent can keep adding events while the
                            // storage calls run outside the lock.
                            pending = EventsToWriteToNvs.ToList();
                        }
                        newList = MergeAndTruncateOldEvents(pending, oldList);
                        sharedSettingsNvsCopy[nameof(NvsEvents)] = JsonConvert.SerializeObject(newList);
                        logger.Info(
                                    $"Writing Aino events to NVS.");
                        Vault.NamedValueStorageOperations.SetNamedValuesIfUnmodified(
                            MFNamedValueType.MFSharedSettingsNamedValues, $"{Namespace}.SharedSettings",
                            sharedSettingsNvsCopy, sharedSettingsNvsRevision);
                        logger.Info(
                                    $"Writing Aino events to NVS done.");
                        lock (eventsLock)
                        {
                            // Events logged meanwhile sit at the front; only the written ones
                            // at the end are removed.
                            for (int i = 0; i < pending.Count; i++)
                            {
                                // Example: pending was [C, B, A] and D was logged during the
                                // write, giving [D, C, B, A]. Removing 3 from the end leaves [D]
                                // for the next write.
                                EventsToWriteToNvs.RemoveAt(EventsToWriteToNvs.Count - 1);
                            }
                            // The display is rebuilt from what was just written plus events logged
                            // since, replacing the previous display list.
                            EventsToDisplay = MergeAndTruncateOldEvents(EventsToWriteToNvs, newList);
                        }
                        logger.Info(
                                    $"Updating last synced timestamp and Event Id.");
                        LastSyncedDate = DateTime.UtcNow;
                        // Records the newest written id so the next Refresh sees no change and
                        // skips reloading what this server just wrote.
                        LastReadEventId = newList.First().Id;
                    });

                // After the final failed attempt the events stay pending, to be written on a later
                // tick or on Dispose.
                if (result.FinalException != null)
                {
                    logger.Error(
                        $"Saving the current events in NVS has failed {retryLimit} times. ",
                        $"Trying after {writeToNvsTimerInterval.TotalMinutes} minutes.");
                }
            }
        }

        private IList<AinoEvent> MergeAndTruncateOldEvents(IList<AinoEvent> list1, IList<AinoEvent> list2)
        {
            logger.Info(
                $"Started merging and truncating events lists.");
            var mergedList = list1.Concat(list2).ToList();
            // Example: at noon UTC on day 10 the cutoff is noon on day 2, 8 days back. An event
            // stamped 11:59 on day 2 is removed and one stamped 12:01 is kept. Nothing is
            // re-sorted: list1 entries simply come before list2 entries.
            int numberOfDeletedEntries =
                mergedList.RemoveAll(ainoEvent => ainoEvent.TimeStamp <
                                           DateTime.UtcNow.AddDays(
                                               -1 * (RequestPerDayQueueLength + 1)));
            logger.Info(
                $"{numberOfDeletedEntries} events deleted from the events list after merge.");
            return mergedList;
        }
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
                return;
            if (disposing)
            {
                // Attempts one last flush before the timer stops, so events logged since the last
                // tick are written if storage accepts them.
                this.WriteEventsToNvs();
                if (this.writeToNvsTimer != null)
                {
                    this.writeToNvsTimer.Stop();
                    this.writeToNvsTimer.Dispose();
                }
            }
            this.disposed = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
