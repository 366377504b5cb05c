/*
 * Keeps pending application tasks in two queues sorted by task id parsed as a long: one for
 * broadcast messages and one for other tasks. Add routes each task by its broadcast flag, and Next
 * takes broadcast messages before any other task, lowest id first. Remove, Count and the cloning
 * members reach both queues. Each dictionary also serves as its own lock, and each method holds
 * only one of these locks at a time.
 */
using SolviVio.Common;
using SolviVio.Common.ApplicationTaskQueue;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.MultiserverMode
{
	public class PendingTasks
		: IDeepCloneable
	{
		private SortedDictionary<long, ApplicationTask> BroadcastMessages { get; set; }
		private SortedDictionary<long, ApplicationTask> ApplicationTasks { get; set; }

		/// <summary>
		/// Gets the pending tasks count.
		/// </summary>
		public int Count
		{
			get
			{
				var tasksCount = 0;
				// The two counts are taken under separate locks one after the other, so the total
				// is the sum of two separate reads.
				lock (BroadcastMessages)
				{
					tasksCount += BroadcastMessages.Count;
				}
				lock (ApplicationTasks)
				{
					tasksCount += ApplicationTasks.Count;
				}
				return tasksCount;
			}
		}


		/// <summary>
		/// Enqueue a task.
		/// </summary>
		public void Add(ApplicationTask appTask)
		{
			if (appTask.IsBroadcastMessage)
			{
				lock (BroadcastMessages)
				{
					// Int64.Parse throws on an id that is not a number, and SortedDictionary.Add
					// throws on an id already in that queue.
					BroadcastMessages.Add(Int64.Parse(appTask.Id), appTask);
				}
			}
			else
			{
				lock (ApplicationTasks)
				{
					ApplicationTasks.Add(Int64.Parse(appTask.Id), appTask);
				}
			}
		}


		/// <summary>
		/// Attempts to fetch the next sequentially appropriate task.
		/// </summary>
		/// <remarks>
		/// Returns null if no task is appropriate.
		/// </remarks>
		public ApplicationTask Next()
		{
			ApplicationTask task;
			lock (BroadcastMessages)
			{
				if(BroadcastMessages.Count > 0)
				{
					// Keys of a SortedDictionary are in ascending order, so with ids 12, 3 and 7
					// queued, First gives 3.
					if (BroadcastMessages.TryGetValue(BroadcastMessages.Keys.First(), out task))
					{
						BroadcastMessages.Remove(Int64.Parse(task.Id));
						return task;
					}
				}
			}

			lock (ApplicationTasks)
			{
				if(ApplicationTasks.Count > 0)
				{
					if (ApplicationTasks.TryGetValue(ApplicationTasks.Keys.First(), out task))
					{
						ApplicationTasks.Remove(Int64.Parse(task.Id));
						return task;
					}
				}
			}

			// Both queues were empty.
			return null;
		}


		/// <summary>
		/// Removes a task.
		/// </summary>
		public void Remove(string taskId)
		{
			long taskIdLong;
			// An id that does not parse is ignored; otherwise both queues are checked, since the
			// id's queue is not known here.
			if (Int64.TryParse(taskId, out taskIdLong))
			{
				lock (BroadcastMessages)
				{
					if (BroadcastMessages.ContainsKey(taskIdLong))
					{
						BroadcastMessages.Remove(taskIdLong);
					}
				}

				lock (ApplicationTasks)
				{
					if (ApplicationTasks.ContainsKey(taskIdLong))
					{
						ApplicationTasks.Remove(taskIdLong);
					}
				}
			}
		}


		/// <summary>
		/// A null source gives an empty dictionary; each task is copied with its own DeepClone.
		/// </summary>
		private SortedDictionary<long, ApplicationTask> CloneDictionary(SortedDictionary<long, ApplicationTask> dict)
		{
			var clonedDict = new SortedDictionary<long, ApplicationTask>();
			if (dict != null)
			{
				foreach (var keyPair in dict)
				{
					clonedDict.Add(keyPair.Key, (ApplicationTask)keyPair.Value.DeepClone());
				}
			}
			return clonedDict;
		}


		public object DeepClone()
		{
			var pendingTasks = new PendingTasks();
			// Each source queue is read under its own lock while it is copied.
			lock (BroadcastMessages)
			{
				pendingTasks.BroadcastMessages = CloneDictionary(BroadcastMessages);
			}
			lock (ApplicationTasks)
			{
				pendingTasks.ApplicationTasks = CloneDictionary(ApplicationTasks);
			}
			return pendingTasks;
		}

		public PendingTasks()
		{
			BroadcastMessages = new SortedDictionary<long, ApplicationTask>();
			ApplicationTasks = new SortedDictionary<long, ApplicationTask>();
		}


		/// <summary>
		/// A null source gives empty queues. The source's dictionaries are read here while holding
		/// their locks.
		/// </summary>
		public PendingTasks(PendingTasks pendingTasks)
		{
			if (pendingTasks == null)
			{
				BroadcastMessages = new SortedDictionary<long, ApplicationTask>();
				ApplicationTasks = new SortedDictionary<long, ApplicationTask>();
			}
			else
			{
				lock (pendingTasks.BroadcastMessages)
				{
					BroadcastMessages = CloneDictionary(pendingTasks.BroadcastMessages);
				}
				lock (pendingTasks.ApplicationTasks)
				{
					ApplicationTasks = CloneDictionary(pendingTasks.ApplicationTasks);
				}
			}
		}
	}
}
