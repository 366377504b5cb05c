using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SolviVio.Configuration.Logging;
using MFilesAPI;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Various helper methods to work with tasks.
	/// </summary>
	public static class TaskHelper
	{
		/// <summary>
		/// Converts the specified states into an IDs instance that can be queried with the API.
		/// </summary>
		public static IDs TaskStatesToIDs(IEnumerable<MFTaskState> states)
		{
			// Each state is appended at the end of the collection (index -1), one ID per state.
			IDs result = new IDsClass();
			foreach (var s in states)
				result.Add(-1, (int)s);
			return result;
		}

		/// <summary>
		/// Converts the specified states into an IDs instance that can be queried with the API.
		/// </summary>
		public static IDs TaskStatesToIDs(params MFTaskState[] states)
		{
			return TaskStatesToIDs(states.AsEnumerable());
		}

		/// <summary>
		/// Gets queued app task IDs.
		/// </summary>
		/// <param name="vault">Vault access.</param>
		/// <param name="queueId">Queue ID.</param>
		public static Strings GetTaskIDs(Vault vault, string queueId)
		{
			// Passing null selects the default set of states below.
			return GetTaskIDs(vault, queueId, null);
		}

		/// <summary>
		/// Gets queued app task IDs.
		/// </summary>
		/// <param name="vault">Vault access.</param>
		/// <param name="queueId">Queue ID.</param>
		/// <param name="states">Optional, which task states to query. Defaults to all except completed.</param>
		public static Strings GetTaskIDs(Vault vault, string queueId, params MFTaskState[] states)
		{
			// The default covers every state except completed, so finished tasks are left out
			// unless asked for.
			if (states == null || states.Length == 0)
				states = new MFTaskState[] { MFTaskState.MFTaskStateInProgress, MFTaskState.MFTaskStateWaiting, MFTaskState.MFTaskStateFailed, MFTaskState.MFTaskStatePaused, MFTaskState.MFTaskStateUnknown };

			return vault.ApplicationTaskOperations.GetTaskIDsFromQueue(queueId, TaskStatesToIDs(states));
		}

		/// <summary>
		/// Gets all queued tasks.
		/// </summary>
		/// <param name="vault">Vault access.</param>
		/// <param name="taskIds">Which task IDs to get.</param>
		public static IEnumerable<ApplicationTaskInfo> GetTasks(Vault vault, Strings taskIds)
		{
			// Returns an empty array without calling the vault when no IDs are given.
			if (taskIds == null || taskIds.Count == 0)
				return new ApplicationTaskInfo[0];
			
			// Fetches tasks in pages of 1000 IDs so a large queue is not requested in one call.
			var taskPager = new TaskPager(vault, taskIds, 1000);
			return taskPager.GetAllTasks();
		}

		/// <summary>
		/// Gets all queued tasks.
		/// </summary>
		/// <param name="vault">Vault access.</param>
		/// <param name="taskIds">Which task IDs to get.</param>
		public static IEnumerable<ApplicationTaskInfo> GetTasks(Vault vault, IEnumerable<string> taskIds)
		{
			Strings ids = new StringsClass();
			foreach(string s in taskIds)
				ids.Add(-1, s);
			return GetTasks(vault, ids);
		}

		/// <summary>
		/// Gets all queued tasks.
		/// </summary>
		/// <param name="vault">Vault access.</param>
		/// <param name="taskIds">Which task IDs to get.</param>
		public static IEnumerable<ApplicationTaskInfo> GetTasks(Vault vault, params string[] taskIds)
		{
			return GetTasks(vault, taskIds.AsEnumerable());
		}

		/// <summary>
		/// Gets a single task by ID.
		/// </summary>
		/// <param name="vault">Vault access.</param>
		/// <param name="taskId">Task ID to get.</param>
		public static ApplicationTaskInfo GetTask(Vault vault, string taskId)
		{
			Strings ids = new StringsClass();
			ids.Add(-1, taskId);
			// Throws InvalidOperationException if the vault returns no task for this ID.
			return GetTasks(vault, ids).First();
		}
	}
}
