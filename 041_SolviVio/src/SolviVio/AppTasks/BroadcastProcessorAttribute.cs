using System;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Attribute to mark a broadcast queue processor.
	/// </summary>
	[AttributeUsage( AttributeTargets.Method, AllowMultiple = false )]
	public class BroadcastProcessorAttribute : Attribute
	{
		/// <summary>
		/// Gets the queue ID of the broadcast queue.
		/// </summary>
		public string QueueId { get; }
		/// <summary>
		/// Gets the type of broadcast that this processor processes.
		/// </summary>
		public string Type { get; }

		/// <summary>
		/// Gets or sets the preferred filter mode that should be used for server notifications.
		/// </summary>
		public BroadcastFilterMode FilterMode { get; set; }

		/// <summary>
		/// Initializes a new instance <see cref="BroadcastProcessorAttribute"/>.
		/// </summary>
		/// <param name="queueId">The queue ID of the broadcast queue.</param>
		/// <param name="type">The type of broadcast that this processor processes.</param>
		public BroadcastProcessorAttribute( string queueId, string type ) {
			this.QueueId = queueId;
			this.Type = type;
		}

		/// <summary>
		/// Initializes a new instance <see cref="BroadcastProcessorAttribute"/>.
		/// </summary>
		/// <param name="type">The type of broadcast that this processor processes.</param>
		public BroadcastProcessorAttribute( string type ) {
			// The single-argument form always targets this fixed queue ID; use the two-argument
			// form for any other broadcast queue.
			this.QueueId = ".core.broadcast";
			this.Type = type;
		}

	}
}
