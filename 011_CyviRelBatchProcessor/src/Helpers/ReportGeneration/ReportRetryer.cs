/*
 * Keeps report objects whose check-in failed in a shared catalog and retries the check-in on a
 * repeating timer until it works. Each RetryModel starts its own timer when it is built, and each
 * tick calls RetryCheckIn with that model's key. On success the new version goes to the logger,
 * the timer stops, a report link may be stored on the instance state and the entry is removed. On
 * failure the entry and timer stay for the next tick.
 */
using CyviRel.BatchProcessor.Components;
using MFilesAPI;
using System;
using System.Collections.Concurrent;
using System.Timers;

namespace CyviRel.BatchProcessor.Helpers.ReportGeneration
{
    public static class ReportRetryer
    {
        /// <summary>
        /// Maps each RetryModel's generated key to the model. Timer callbacks run on thread-pool
        /// threads, so a concurrent dictionary is used.
        /// </summary>
        static ConcurrentDictionary<string, RetryModel> reportRetryCatalog = new ConcurrentDictionary<string, RetryModel>();

        public static void AddtoRetryCatalog(IInstanceModel instanceModel, ObjectVersionAndProperties ovp, LoggerBase logger, bool updateState = true, bool isEvaluation = false, int retryInterval = 30)
        {
            RetryModel retryReportData = new RetryModel(instanceModel, ovp, logger, updateState, isEvaluation, retryInterval);

            // Keys are fresh GUIDs, so repeated calls for the same object add separate entries,
            // each with its own running timer.
            reportRetryCatalog.AddOrUpdate(retryReportData.Key, retryReportData, (key, value) =>
            {
                return retryReportData;
            });
        }

        private static void AddMsg(IInstanceModel instModel, string msg)
        {
            // Locks the instance model so dashboard messages from timer threads do not overlap
            // with other code that locks the same object.
            lock (instModel)
            {
                instModel.DashboardData.AddMsg(msg);
            }
        }

        internal static void RetryCheckIn(string reportKey)
        {
            reportRetryCatalog.TryGetValue(reportKey, out RetryModel retryReportData);

            var state = (InstanceState)(object)retryReportData.InstanceModel.State;

            try
            {
                var objVerRes = ((Vault)state.Vault).ObjectOperations.CheckIn(retryReportData.Ovp.ObjVer);

                retryReportData.Logger.ReportReference = objVerRes.ObjVer;

                AddMsg(retryReportData.InstanceModel, "Log report successfully checked-in.");

                // The timer is stopped before the link update and removal, so no later tick
                // retries an object that is already checked in.
                retryReportData.DisposeTimer();

                if (retryReportData.UpdateState)
                {
                    UpdateReportLink(retryReportData.Ovp, state, retryReportData.isEvaluation);
                }

                reportRetryCatalog.TryRemove(reportKey, out retryReportData);
            }
            catch
            {
                // Shows the next attempt time. For example, with a 30-second interval at 10:00:00
                // it shows 10:00:30.
                AddMsg(retryReportData.InstanceModel, "Error checking in log report. Will tray again at " + string.Format("{0}", DateTime.Now.AddSeconds(retryReportData.RetryInterval)));
            }
        }

        private static void UpdateReportLink(ObjectVersionAndProperties ovp, InstanceState state, bool isEvaluation)
        {
            if (isEvaluation)
            {
                // Builds the show-type URL for this exact object version, not for the latest
                // version.
                state.EvaluationReportLink = ((Vault)state.Vault).ObjectOperations.GetMFilesURLForObject(ovp.ObjVer.ObjID, ovp.ObjVer.Version, false, MFilesURLType.MFilesURLTypeShow);
            }
            else
            {
                state.ScenarioReportLink = ((Vault)state.Vault).ObjectOperations.GetMFilesURLForObject(ovp.ObjVer.ObjID, ovp.ObjVer.Version, false, MFilesURLType.MFilesURLTypeShow);
            }
        }
    }

    public class RetryModel
    {
        private Timer retryTimer;

        internal IInstanceModel InstanceModel { get; }
        internal ObjectVersionAndProperties Ovp { get; }
        internal LoggerBase Logger { get; }
        internal bool UpdateState { get; }
        internal bool isEvaluation { get; }

        internal string InstanceId { get => InstanceModel.State.InstanceId; }

        internal string Key { get; }
        internal uint RetryInterval { get; }

        public RetryModel(IInstanceModel instanceModel, ObjectVersionAndProperties ovp, LoggerBase logger, bool updateState = true, bool isEvaluation = false, int retryInterval = 30)
        {
            InstanceModel = instanceModel;
            Ovp = ovp;
            Logger = logger;
            UpdateState = updateState;
            this.isEvaluation = isEvaluation;
            Key = Guid.NewGuid().ToString();
            RetryInterval = (uint)retryInterval;

            // The interval is in milliseconds, so the default of 30 gives 30000. With AutoReset
            // the timer keeps firing until DisposeTimer is called.
            retryTimer = new Timer(RetryInterval * 1000)
            {
                AutoReset = true
            };
            retryTimer.Elapsed += (sender, e) => ReportRetryer.RetryCheckIn(Key);
            retryTimer.Start();
        }

        internal void DisposeTimer()
        {
            retryTimer.Stop();
            retryTimer.Dispose();
        }
    }
}
