namespace SolviVio.AppTasks
{
    /// <summary>
    /// This events are emitted by the task processing manager.
    /// </summary>
    public enum TaskManagerEventType
    {
        /// <summary>
        /// Processing started.
        /// </summary>
        ProcessingStarted,
        /// <summary>
        /// Processing stopped.
        /// </summary>
        ProcessingStopped,
        /// <summary>
        /// Task queue processing is stopping.
        /// </summary>
        Stopping,
        /// <summary>
        /// Task processing is shutting down.
        /// </summary>
        Shutdown,
        /// <summary>
        /// Process loop starting.
        /// </summary>
        ProcessLoopStarting,
        /// <summary>
        /// Process loop canceled.
        /// </summary>
        ProcessLoopCanceled,
        /// <summary>
        /// Processing loop failed.
        /// </summary>
        ProcessLoopFailed,
        /// <summary>
        /// Processing loop completed.
        /// </summary>
        ProcessLoopCompleted,
        /// <summary>
        /// Task queue registered.
        /// </summary>
        QueueRegistered,
        /// <summary>
        /// Task queue stopping.
        /// </summary>
        QueueStopping,
        /// <summary>
        /// Task queue is shutting down.
        /// </summary>
        QueueShutdown,
        /// <summary>
        /// Task queue is detached.
        /// </summary>
        QueueDetached,
        /// <summary>
        /// Broadcasts polled.
        /// </summary>
        BroadcastsPolled,
        /// <summary>
        /// Broadcast polling failed.
        /// </summary>
        BroadcastPollFailed,
        /// <summary>
        /// Tasks were polled.
        /// </summary>
        TasksPolled,
        /// <summary>
        /// Task poll failed.
        /// </summary>
        TaskPollFailed,
        /// <summary>
        /// Broadcast parsing failed.
        /// </summary>
        BroadcastParseError,
        /// <summary>
        /// Broadcast processed.
        /// </summary>
        BroadcastsProcessed,
        /// <summary>
        /// Broadcast processing failed.
        /// </summary>
        BroadcastProcessingFailed,
        /// <summary>
        /// Broadcast sent.
        /// </summary>
        BroadcastSent,
        /// <summary>
        /// Task job has started.
        /// </summary>
        TaskJobStarted,
        /// <summary>
        /// Task processing job was restarted.
        /// </summary>
        TaskJobRestarted,
        /// <summary>
        /// Task was updated.
        /// </summary>
        TaskUpdated,
        /// <summary>
        /// Task update has failed.
        /// </summary>
        TaskUpdateFailed,
        /// <summary>
        /// Task update was skipped.
        /// </summary>
        TaskUpdateSkipped,
        /// <summary>
        /// Task job has finished processing.
        /// </summary>
        TaskJobFinished,
        /// <summary>
        /// Task was added.
        /// </summary>
        TaskAdded,
        /// <summary>
        /// Waiting task cancel operation triggered from task processing thread.
        /// </summary>
        WaitingTasksCanceled,
        // Other names callers use for the members above.
        TaskRetrying = TaskJobRestarted,
        TaskRunning = TaskJobStarted
    }
}
