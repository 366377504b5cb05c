using CyviRel.BatchProcessor.Helpers.Directives;

namespace CyviRel.BatchProcessor.Helpers
{
    /// <summary>
    /// The broadcast types of the batch processor's broadcast queue, as the directives name them.
    /// </summary>
    public static class BroadcastTypes
    {
        public static class TaskType
        {
            public const string RegisterTaskQueues = InstanceDirective.RegisterTaskQueuesType;
            public const string UnregisterTaskQueues = InstanceDirective.UnregisterTaskQueuesType;
            public const string CancelInstanceToken = InstanceDirective.CancelInstanceTokenTaskType;
            public const string StatusReport = StatusBroadcastDirective.StatusReportTaskType;
            public const string StatusRequest = StatusBroadcastDirective.StatusRequestTaskType;
        }
    }
}
