using SolviVio.AppTasks;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SolviVio.AppTasks
{
    /// <summary>
    /// Helper for task status publishing etc.
    /// </summary>
	public class TaskStatusHelper
	{
		/// <summary>
		/// The named value type used for the status data.
		/// </summary>
		public const MFNamedValueType NvsType = (MFNamedValueType)7;
		/// <summary>
		/// Gets the current instance (if any) for the task management.
		/// </summary>
		/// <param name="taskManager">Task manager.</param>
		/// <returns>Instance or null if not attached.</returns>
		public static TaskStatusHelper GetInstance(TaskManager taskManager)
		{
			lock(instances)
            {
				TaskStatusHelper result = null;
				if (instances.TryGetValue(taskManager, out result))
					return result;
				return null;
			}
		}


		/// <summary>
		/// Attaches task statuses to the vault.
		/// </summary>
		/// <param name="taskManager">Task manager instance.</param>
		/// <returns>Attached instance ready to publish information to vault.</returns>
		public static TaskStatusHelper Attach(TaskManager taskManager)
        {
			lock (instances)
            {
				if (instances.ContainsKey(taskManager))
					throw new InvalidOperationException("Already attached.");

				var result = new TaskStatusHelper(taskManager);
				instances[taskManager] = result;
				return result;
			}
        }

		/// <summary>
		/// Returns true if the task status helpers are attached.
		/// </summary>
		/// <param name="taskManager">Task management information</param>
		/// <returns>True if attached.</returns>
		public static bool IsAttached(TaskManager taskManager)
        {
			var instance = GetInstance(taskManager);
			return instance != null && instance.attached;
        }

		/// <summary>
		/// Detaches task status handling.
		/// </summary>
		/// <param name="taskManager">Task management instance.</param>
		public static void Detach(TaskManager taskManager)
        {
			lock (instances)
            {
				if (instances.TryGetValue(taskManager, out var result))
				{
					result.Detach();
					instances.Remove(taskManager);
				}
			}
        }
		/// <summary>
		/// The task manager.
		/// </summary>
		public TaskManager TaskManager { get; }
		/// <summary>
		/// Named value storage namespace
		/// </summary>
		public string NvsNs { get; }
		/// <summary>
		/// Hooks into the task manager (when there is a task event).
		/// </summary>
		/// <param name="taskManager">Task manager instance.</param>
		TaskStatusHelper(TaskManager taskManager)
        {
			this.TaskManager = taskManager;
			this.NvsNs = $"{this.TaskManager.Id}.ActiveTasks";
			taskManager.TaskEvent += this.HandleTaskEvent;
			this.attached = true;
			// When the manager shuts down, the helper detaches and clears the status values it
			// published.
			taskManager.ShutdownTask.ContinueWith(t => Detach(taskManager));
        }
		/// <summary>
		/// Handles a task event (saves any statuses that have not yet been finished to the vault).
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="args">Task event arguments.</param>
		private void HandleTaskEvent(object sender, TaskManagerEventArgs args)
        {
			var task = args.Tasks?.FirstOrDefault();
			if (null == task)
				return;
			lock(this.activeTasks)
            {
				// Checked under the same lock Detach takes, so no status is written after
				// detaching.
				if (!this.attached)
					return;
				if (args.EventType == TaskManagerEventType.TaskUpdateFailed || 
					args.EventType == TaskManagerEventType.TaskUpdateSkipped)
				{
					// Something happened, update status.
					var taskInfo = this.TaskManager.GetQueue(task.QueueID).GetTaskProcessor(task.TaskType).GetTaskInfo(task);
					// Only failed or skipped updates are published; the entry remains until a
					// later update or finish event for the task.
					taskInfo.Status = args.JobStatus;
					taskInfo.Status.LastSavedAt = DateTime.UtcNow;
					var namedValues = new NamedValues();
					namedValues.set_Value(task.TaskID, taskInfo.ToJson());
					this.TaskManager.Vault.NamedValueStorageOperations.SetNamedValues(NvsType, this.NvsNs, namedValues);
					this.activeTasks.Add(task.TaskID);
				}
                else if(args.EventType == TaskManagerEventType.TaskUpdated || 
						args.EventType == TaskManagerEventType.TaskJobFinished)
                {
					// Task finished or "updated" meaning there are no ongoing jobs running _currently_.
					// Event data includes task info. Task info status will be updated _after_ JobFinished event so will not contain
					// updated status at that point. Check against tracked information instead.

					// Remove tracking.
					if(this.activeTasks.Remove(task.TaskID))
                    {
						var deleteValues = new Strings();
						deleteValues.Add(-1, task.TaskID);
						this.TaskManager.Vault.NamedValueStorageOperations.RemoveNamedValues(NvsType, this.NvsNs, deleteValues);
					}
                }
				// Check for clean-up.
				if(CanCleanUp() )
                {
					// Stamped before the run is queued, so at most one clean-up starts per 24
					// hours even if it later fails.
					this.lastCleaned = DateTime.UtcNow;
					Task.Run(() => this.CleanUp());
                }
			}
        }

        /// <summary>
        /// Detaches from the task manager event and removes inactive statuses from the vault.
        /// </summary>
        private void Detach()
		{
			lock(this.activeTasks)
			{
				this.TaskManager.TaskEvent -= this.HandleTaskEvent;
				this.attached = false;

				// Remove any remaining values.
				Strings deleteValues = new Strings();
				foreach (var k in this.activeTasks)
					deleteValues.Add(-1, k);
				this.activeTasks.Clear();
				if (deleteValues.Count > 0)
					this.TaskManager.Vault.NamedValueStorageOperations.RemoveNamedValues(NvsType, this.NvsNs, deleteValues);
			}
        }

        /// <summary>
        /// Gets all raw task statuses from the vault.
        /// </summary>
        /// <returns>All statuses.</returns>
        public List<TaskInfo> GetAllTaskData()
        {
			var result = new List<TaskInfo>();

			var values = this.TaskManager.Vault.NamedValueStorageOperations.GetNamedValues(NvsType, this.NvsNs);
			foreach (string key in values.Names)
			{
				var jsonString = values.get_Value(key) as string;
				if (!string.IsNullOrEmpty(jsonString))
					result.Add(TaskInfo.Parse(this.TaskManager, jsonString));
			}
			return result;
		}

		/// <summary>
		/// Updates task information in a task status list.
		/// </summary>
		/// <typeparam name="TDirective">Type of item.</typeparam>
		/// <param name="tasks"></param>
		public void UpdateTaskData<TDirective>(List<TaskInfo<TDirective>> tasks) where TDirective: TaskDirective
        {
			var values = this.TaskManager.Vault.NamedValueStorageOperations.GetNamedValues(NvsType, this.NvsNs);
			foreach (var task in tasks)
			{
				// Only check for updates if task state is "running".
				if (task.State != MFTaskState.MFTaskStateInProgress)
					continue;

				// Check if new status data fits.
				var jsonString = values.get_Value(task.TaskId) as string;
				if (string.IsNullOrEmpty(jsonString))
					continue;

				// Parse and verify that the new is newer than the old before updating.
				var newTask = TaskInfo.Parse(this.TaskManager, jsonString).Cast<TDirective>();
				if (null == newTask.Status)
					continue;
				// Keeps the local status unless the stored one is strictly newer, e.g. both saved
				// at the same instant leaves it unchanged.
				if (null != task.Status && task.Status.LastSavedAt >= newTask.Status.LastSavedAt)
					continue;
				task.Status = newTask.Status;
			}
		}

        /// <summary>
        /// Checks if we can clean up old tasks.
        /// </summary>
        /// <returns></returns>
        private bool CanCleanUp()
		{
			return (DateTime.UtcNow - this.lastCleaned).TotalHours > 24;
		}
		#region Members
		/// <summary>
		/// Helper instances.
		/// </summary>
		static readonly Dictionary<TaskManager, TaskStatusHelper> instances = new Dictionary<TaskManager, TaskStatusHelper>();
		/// <summary>
		/// Task IDs that are currently open for update.
		/// </summary>
		readonly HashSet<string> activeTasks = new HashSet<string>();
		/// <summary>
		/// Is attached to the task manager?
		/// </summary>
		bool attached = false;
        /// <summary>
        /// Last clean-up.
        /// </summary>
        DateTime lastCleaned = DateTime.MinValue;
        #endregion Members

        /// <summary>
        /// Cleans up old tasks.
        /// </summary>
        private void CleanUp()
		{
			// This is done so that we are sure that the app gets
			// at least one single chance to update the status.
			var removeValues = new Strings();
			var tasks = this.GetAllTaskData();
			var expiryDate = DateTime.UtcNow.AddMinutes(-60);
			foreach(var task in tasks)
            {
				// Entries with no status, or saved over 60 minutes ago, are removed; a status with
				// no LastSavedAt is kept.
				if(task.Status == null || (task.Status.LastSavedAt.HasValue && task.Status.LastSavedAt.Value < expiryDate))
                {
					removeValues.Add(-1, task.TaskId);					
                }
            }
			// Got anything to remove?
			if (removeValues.Count > 0)
				this.TaskManager.Vault.NamedValueStorageOperations.RemoveNamedValues(NvsType, this.NvsNs, removeValues);
		}
	}
}
