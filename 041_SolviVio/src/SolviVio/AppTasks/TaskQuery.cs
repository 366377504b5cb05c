using MFilesAPI;
using System;
using System.Linq;
using System.Collections.Generic;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Utility class for finding tasks.
	/// </summary>
	public class TaskQuery
	{
		/// <summary>
		/// Queues to get tasks from.
		/// </summary>
		/// <remarks>
		/// Can be vault or task manager specific.
		/// </remarks>
		public HashSet<string> Queues { get; } = new HashSet<string>();

        /// <summary>
        /// Task types to search for. 
        /// </summary>
        public HashSet<string> TaskTypes { get; } = new HashSet<string>();

        /// <summary>
        /// Task states to search for.
        /// </summary>
        public HashSet<MFTaskState> States { get; } = new HashSet<MFTaskState>();

        /// <summary>
        /// Specifies queue ids to search from.
        /// </summary>
        /// <param name="queueIds">Queue ids to search from.</param>
        /// <returns>The in-progres query.</returns>
        public TaskQuery Queue( params string[] queueIds )
        {
            // Duplicate ids collapse in the set. Passing no ids leaves the set empty, and an empty
            // set means every queue is searched.
            foreach( var id in queueIds )
                this.Queues.Add( id );
            return this;
        }

        /// <summary>
        /// Specifies the task type to search for.
        /// </summary>
        /// <param name="taskTypes">Task types to look for.</param>
        /// <returns>The in-progres query.</returns>
        public TaskQuery TaskType( params string[] taskTypes )
        {
            // An empty type set matches every task type, so calling this with no arguments does
            // not narrow the search.
            foreach( var type in taskTypes )
                this.TaskTypes.Add( type );
            return this;
        }

        /// <summary>
        /// Specifies the task state to search for.
        /// </summary>
        /// <param name="taskStates">Task states to look for.</param>
        /// <returns>The in-progres query.</returns>
        public TaskQuery TaskState( params MFTaskState[] taskStates )
        {
            // The states are passed as-is to the vault lookup; this class applies no rule for an
            // empty state set.
            foreach( var state in taskStates )
                this.States.Add( state );
            return this;
        }

        /// <summary>
        /// Finds tasks and their contents from the given manager.
        /// </summary>
        /// <param name="manager">The manager.</param>
        /// <returns>A list of task infos.</returns>
        public List<TaskInfo<TaskDirective>> FindTasks( TaskManager manager )
        {
            return this.FindTasks<TaskDirective>( manager );
        }

        /// <summary>
        /// Finds tasks and their contents from the given manager.
        /// </summary>
        /// <typeparam name="TDirective">The task directive type that the caller is prepared to handle.</typeparam>
        /// <param name="manager">The manager.</param>
        /// <returns>A list of task infos.</returns>
        public List<TaskInfo<TDirective>> FindTasks<TDirective>( TaskManager manager )
            where TDirective : TaskDirective
        {
            // Results from all matching queues go into one list, in queue order.
            var results = new List<TaskInfo<TDirective>>();
            var foundRunning = false;
            foreach ( ITaskQueueProcessor queue in manager.GetQueues() )
            {
                if ( CanSearchQueue( queue.Id ) )
                {
                    // Every queue is searched even after a running task has been found; the OR
                    // keeps the flag set once any queue reports one.
                    foundRunning = this.FindFromQueue( queue, results ) || foundRunning;
                }
            }
            if ( foundRunning )
            {
                // Task data is refreshed only when some result is in progress. A missing status
                // helper is skipped, and the results are returned unrefreshed.
                TaskStatusHelper.GetInstance( manager )?.UpdateTaskData( results );
            }
            return results;
        }

        private bool FindFromQueue<TDirective>( ITaskQueueProcessor queue, List<TaskInfo<TDirective>> results )
            where TDirective : TaskDirective
        {
            var foundRunning = false;
            Type dirType = typeof(TDirective);
            // A queue with no processor for a wanted type whose directive fits TDirective is
            // skipped before any vault call is made.
            if ( !queue.GetTaskProcessors().Any( p => IsProcessorApplicable( p, dirType ) ) )
            {
                return foundRunning;
            }

            Strings ids = TaskHelper.GetTaskIDs( queue.Manager.Vault, queue.Id, this.States.ToArray() );
            foreach ( ApplicationTaskInfo info in TaskHelper.GetTasks( queue.Manager.Vault, ids ) )
            {
                if ( !IsTaskTypeApplicable( info.TaskType ) )
                {
                    continue;
                }

                TaskProcessor matchingProcessor = queue.GetTaskProcessor(info.TaskType);
                // A task whose type has no processor in this queue, or whose processor's directive
                // cannot be assigned to TDirective, is left out so the cast result stays valid.
                if ( matchingProcessor == null || !IsDirectiveTypeCompatible( matchingProcessor.GetDirectiveType(), dirType ) )
                {
                    continue;
                }

                // The processor's concrete directive type is passed, so contents are built as that
                // type even when TDirective is a base type.
                TaskInfo<TDirective> task = TaskInfo.Factory<TDirective>( info, matchingProcessor.GetDirectiveType() );
                results.Add( task );
                if ( task.State == MFTaskState.MFTaskStateInProgress )
                {
                    foundRunning = true;
                }
            }

            return foundRunning;
        }

        private bool CanSearchQueue( string queueId )
        {
            // A null or empty queue set means no filter.
            return this.Queues == null || this.Queues.Count == 0 || this.Queues.Contains( queueId );
        }

        private bool IsTaskTypeApplicable( string taskType )
        {
            // A null or empty type set means no filter.
            return this.TaskTypes == null || this.TaskTypes.Count == 0 || this.TaskTypes.Contains( taskType );
        }

        private bool IsProcessorApplicable( TaskProcessor processor, Type directiveType )
        {
            return IsTaskTypeApplicable( processor.Type ) && IsDirectiveTypeCompatible( processor.GetDirectiveType(), directiveType );
        }

        /// <summary>
        /// The processor's directive must be the requested type or derive from it. For example,
        /// TaskDirective accepts every processor.
        /// </summary>
        private bool IsDirectiveTypeCompatible( Type processorDirectiveType, Type requestedDirectiveType )
        {
            return requestedDirectiveType.IsAssignableFrom( processorDirectiveType );
        }
    }
}
