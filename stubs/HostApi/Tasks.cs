// Stands in for the document server's application task queues (namespace MFilesAPI): per vault,
// named queues that keep tasks (type, data, state, activation time, progress) and broadcast
// messages, with reservation of the next due task for processing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
	public partial class ApplicationTaskInfo
	{
		public string TaskID { get; set; } = "";
		public string QueueID { get; set; } = "";
		public string TaskType { get; set; } = "";
		public MFTaskState State { get; set; } = MFTaskState.MFTaskStateWaiting;
		public Timestamp ActivationTimestamp { get; set; } = new Timestamp { UtcValue = DateTime.UtcNow };
		public Timestamp LatestActivityTimestamp { get; set; } = new Timestamp { UtcValue = DateTime.UtcNow };
		public byte[] TaskData { get; set; } = new byte[ 0 ];
		public string Progress { get; set; } = "";

		public ApplicationTaskInfo Clone()
		{
			var c = (ApplicationTaskInfo)MemberwiseClone();
			c.ActivationTimestamp = new Timestamp { UtcValue = ActivationTimestamp.UtcValue };
			c.LatestActivityTimestamp = new Timestamp { UtcValue = LatestActivityTimestamp.UtcValue };
			return c;
		}
	}

	public partial class ApplicationTaskInfos : ApiCollection<ApplicationTaskInfo> { }

	public partial class ApplicationBroadcastMessage
	{
		public string BroadcastMessageID { get; set; } = "";
		public string QueueID { get; set; } = "";
		public string BroadcastType { get; set; } = "";
		public byte[] BroadcastData { get; set; } = new byte[ 0 ];
	}

	public partial class ApplicationBroadcastMessages : ApiCollection<ApplicationBroadcastMessage> { }

	public partial class Vault
	{
		private VaultApplicationTaskOperations applicationTaskOperations;

		public virtual VaultApplicationTaskOperations ApplicationTaskOperations =>
			applicationTaskOperations ?? ( applicationTaskOperations = new VaultApplicationTaskOperations { vault = this } );
	}

	/// <summary>The vault's task queues. Every server attached to the vault sees the same queues.</summary>
	public partial class VaultApplicationTaskOperations
	{
		internal Vault vault;

		private class Queue
		{
			public MFTaskQueueProcessingBehavior Behavior;
			public readonly List<ApplicationTaskInfo> Tasks = new List<ApplicationTaskInfo>();
			public readonly List<ApplicationBroadcastMessage> Broadcasts = new List<ApplicationBroadcastMessage>();
		}

		private readonly Dictionary<string, Queue> queues = new Dictionary<string, Queue>( StringComparer.OrdinalIgnoreCase );
		private readonly object sync = new object();
		private long nextTaskId = 1;
		private long nextBroadcastId = 1;

		private Queue Get( string queueId )
		{
			if( !queues.TryGetValue( queueId ?? "", out var q ) )
				throw Errors.NotFound( "Task queue " + queueId );
			return q;
		}

		private ApplicationTaskInfo Find( string taskId ) =>
			queues.Values.SelectMany( q => q.Tasks ).FirstOrDefault( t => t.TaskID == taskId ) ?? throw Errors.NotFound( "Task " + taskId );

		/// <summary>Opens the queue, creating it when it does not exist.</summary>
		public virtual void OpenTaskQueue( string queueId, MFTaskQueueProcessingBehavior behavior )
		{
			lock( sync )
			{
				if( !queues.ContainsKey( queueId ) )
					queues[ queueId ] = new Queue { Behavior = behavior };
			}
		}

		public virtual Strings GetTaskQueues()
		{
			lock( sync )
			{
				var r = new Strings();
				foreach( var id in queues.Keys )
					r.Add( -1, id );
				return r;
			}
		}

		public virtual void ClearAndDestroyTaskQueue( string queueId )
		{
			lock( sync )
				queues.Remove( queueId );
		}

		/// <summary>Adds a task that becomes due at the activation time; returns its ID.</summary>
		public virtual string AddTask( string queueId, string taskType, byte[] taskData, Timestamp activationTimestamp = null )
		{
			lock( sync )
			{
				var task = new ApplicationTaskInfo
				{
					TaskID = ( nextTaskId++ ).ToString(),
					QueueID = queueId,
					TaskType = taskType,
					TaskData = taskData ?? new byte[ 0 ],
					State = MFTaskState.MFTaskStateWaiting,
					ActivationTimestamp = new Timestamp { UtcValue = activationTimestamp?.UtcValue ?? DateTime.UtcNow }
				};
				Get( queueId ).Tasks.Add( task );
				return task.TaskID;
			}
		}

		/// <summary>
		/// Reserves the next due waiting task of the queue for processing (state in progress) and returns
		/// a copy of it, or null when none is due. A sequential queue hands out nothing while a task is in progress.
		/// A task its job saves as pending (reporting progress) stays reserved: it counts as in progress.
		/// </summary>
		public virtual ApplicationTaskInfo ReserveNextTask( string queueId )
		{
			lock( sync )
			{
				var q = Get( queueId );
				if( q.Behavior == MFTaskQueueProcessingBehavior.MFProcessingBehaviorSequential && q.Tasks.Any( t => t.State == MFTaskState.MFTaskStateInProgress || t.State == MFTaskState.MFTaskStatePending ) )
					return null;
				var now = DateTime.UtcNow;
				var task = q.Tasks
					.Where( t => t.State == MFTaskState.MFTaskStateWaiting && t.ActivationTimestamp.UtcValue <= now )
					.OrderBy( t => t.ActivationTimestamp.UtcValue ).ThenBy( t => long.Parse( t.TaskID ) )
					.FirstOrDefault();
				if( task == null )
					return null;
				task.State = MFTaskState.MFTaskStateInProgress;
				task.LatestActivityTimestamp = new Timestamp { UtcValue = now };
				return task.Clone();
			}
		}

		public virtual void UpdateTask( string taskId, MFTaskState state, string progress )
		{
			lock( sync )
			{
				var task = Find( taskId );
				task.State = state;
				task.Progress = progress ?? "";
				task.LatestActivityTimestamp = new Timestamp { UtcValue = DateTime.UtcNow };
			}
		}

		public virtual Strings GetTaskIDsFromQueue( string queueId, IDs states )
		{
			lock( sync )
			{
				var r = new Strings();
				foreach( var t in Get( queueId ).Tasks.Where( t => states == null || states.Count == 0 || states.Contains( (int)t.State )
					|| t.State == MFTaskState.MFTaskStatePending && states.Contains( (int)MFTaskState.MFTaskStateInProgress ) ) )
					r.Add( -1, t.TaskID );
				return r;
			}
		}

		public virtual ApplicationTaskInfos GetTasks( Strings taskIds )
		{
			lock( sync )
			{
				var r = new ApplicationTaskInfos();
				foreach( var id in taskIds )
				{
					var t = queues.Values.SelectMany( q => q.Tasks ).FirstOrDefault( x => x.TaskID == id );
					if( t != null )
						r.Add( -1, t.Clone() );
				}
				return r;
			}
		}

		/// <summary>Sends a broadcast message to every server that reads the queue.</summary>
		public virtual string SendBroadcastMessage( string queueId, string broadcastType, byte[] data )
		{
			lock( sync )
			{
				var message = new ApplicationBroadcastMessage
				{
					BroadcastMessageID = ( nextBroadcastId++ ).ToString(),
					QueueID = queueId,
					BroadcastType = broadcastType,
					BroadcastData = data ?? new byte[ 0 ]
				};
				Get( queueId ).Broadcasts.Add( message );
				return message.BroadcastMessageID;
			}
		}

		/// <summary>The broadcast messages of the queue after the given message ID.</summary>
		public virtual ApplicationBroadcastMessages ReceiveBroadcastMessages( string queueId, long afterBroadcastMessageID )
		{
			lock( sync )
			{
				var r = new ApplicationBroadcastMessages();
				foreach( var m in Get( queueId ).Broadcasts.Where( m => long.Parse( m.BroadcastMessageID ) > afterBroadcastMessageID ) )
					r.Add( -1, m );
				return r;
			}
		}
	}
}

namespace MFilesAPI
{
	public partial class VaultServerAttachment
	{
		/// <summary>True for the attachment of the server this process runs on.</summary>
		public bool IsCurrent => string.Equals( ServerID, CurrentServerID, System.StringComparison.OrdinalIgnoreCase );

		/// <summary>The id of the server this process runs on: a GUID, as the server gives it, made from the machine name.</summary>
		public static string CurrentServerID => new System.Guid( System.Security.Cryptography.MD5.Create().ComputeHash( System.Text.Encoding.UTF8.GetBytes( System.Environment.MachineName ) ) ).ToString( "B" ).ToUpperInvariant();
	}
}

namespace MFilesAPI
{
	public partial class ApplicationTaskInfosClass : ApplicationTaskInfos { }

	public partial class Timestamp
	{
		public Timestamp Clone() => new Timestamp { UtcValue = UtcValue };
	}
}
