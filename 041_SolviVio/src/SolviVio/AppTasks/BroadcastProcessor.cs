/*
 * Parses incoming broadcast messages into typed directives and collects those that pass the age
 * and server filters into a pending batch. It later hands the whole batch to a single handler
 * call. Messages are added through TryAddToNextBatch before ProcessBatch consumes them. Each
 * ProcessBatch swaps in an empty list, so a message lands in at most one batch. Parse and handler
 * failures are reported through the manager's broadcast events instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration.Logging;
using Newtonsoft.Json;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Processes broadcasts.
	/// </summary>
	public abstract class BroadcastProcessor : Processor
	{
		/// <summary>
		/// Handles a single broadcast job.
		/// </summary>
		public delegate void Handler<TDirective>(IBroadcastProcessingJob<TDirective> job) where TDirective : BroadcastDirective;

		/// <summary>
		/// Filter mode to use when limiting received broadcasts by the sending server.
		/// </summary>
		public BroadcastFilterMode FilterMode { get; set; }

		internal BroadcastProcessor(string type, BroadcastFilterMode filterMode) : base(type)
		{
			this.FilterMode = filterMode;
		}

		/// <summary>
		/// Returns the directive's send time whether or not the message was batched, and null only
		/// when the data could not be parsed.
		/// </summary>
		internal abstract DateTime? TryAddToNextBatch(TaskQueueProcessor processor, MFilesAPI.ApplicationBroadcastMessage message, DateTime minSendTime);
		internal abstract void ProcessBatch(TaskQueueProcessor processor);
	}

	/// <summary>
	/// Processes broadcasts of type <typeparamref name="TDirective"/>.
	/// </summary>
	public sealed class BroadcastProcessor<TDirective> : BroadcastProcessor 
		where TDirective : BroadcastDirective
	{
		private readonly Handler<TDirective> handler;
		/// <summary>
		/// ProcessBatch replaces this list instead of clearing it, so a list handed to a job is not
		/// touched by this processor afterwards.
		/// </summary>
		private List<ReceivedBroadcast<TDirective>> nextBatch = new List<ReceivedBroadcast<TDirective>>();

		/// <summary>
		/// Creates a processor for broadcasts.
		/// </summary>
		/// <param name="type">Broadcast type.</param>
		/// <param name="handler">Event to handle each broadcast.</param>
		/// <param name="filterMode">How to filter received broadcasts based on the sending server.</param>
		public BroadcastProcessor(string type, Handler<TDirective> handler, BroadcastFilterMode filterMode = BroadcastFilterMode.None)
			: base(type, filterMode)
		{
			if (handler == null)
				throw new ArgumentNullException(nameof(handler));
			this.handler = handler;
		}

		internal override DateTime? TryAddToNextBatch(TaskQueueProcessor processor, MFilesAPI.ApplicationBroadcastMessage message, DateTime minSendTime)
		{
			// A message of another type would otherwise be parsed as the wrong directive class.
			if (message.BroadcastType != this.Type)
				throw new ArgumentException("Invalid broadcast type.", nameof(message));

			TDirective direct = null;

			try
			{
				direct = BroadcastDirective.Parse<TDirective>(message.BroadcastData);
			}
			catch(Exception ex)
			{
				// A malformed message is reported and skipped, so it never reaches the handler.
				processor.Manager.TriggerBroadcastEvent(new TaskManagerEventArgs(
					TaskManagerEventType.BroadcastParseError, 
					new[] { processor.Id }, 
					this.Type, 
					broadcasts: new[] { message },
					exception: ex
				));
				return null;
			}

			// Strict comparison: with minSendTime 10:00, a SentAt of 09:59 is too old, while
			// exactly 10:00 is kept.
			bool tooOld = direct.SentAt < minSendTime;
			bool fromThisServer = processor.Manager.ServerId == direct.GeneratedFromGuid;
			// None accepts everything. FromOtherServersOnly drops messages whose GeneratedFromGuid
			// equals the manager's ServerId, and FromThisServerOnly keeps only those. A null guid
			// counts as another server unless ServerId is null as well.
			bool matchesServerFilter = this.FilterMode == BroadcastFilterMode.None ||
				(this.FilterMode == BroadcastFilterMode.FromOtherServersOnly && !fromThisServer) ||
				(this.FilterMode == BroadcastFilterMode.FromThisServerOnly && fromThisServer);

			if (!tooOld && matchesServerFilter)
				nextBatch.Add(new ReceivedBroadcast<TDirective>(message, direct));

			return direct.SentAt;
		}

		internal override void ProcessBatch(TaskQueueProcessor processor)
		{
			if(nextBatch.Count > 0)
			{
				// The list is swapped before the handler runs, so messages added while it runs go
				// to the next batch.
				var thisBatch = nextBatch;
				nextBatch = new List<ReceivedBroadcast<TDirective>>();

				IBroadcastProcessingJob<TDirective> processingJob = new BroadcastProcessingJob<TDirective>(thisBatch.AsReadOnly(), processor.Manager.ServerId);
				// Tags log entries written during the handler with the task type and the batch's
				// broadcast IDs. When no log manager or context exists, the null-conditionals give
				// a null scope, which the using block accepts.
				using (LogManager.Current?.ThreadContext?.Set(new Dictionary<string, object> { { "mf-task-type", this.Type }, { "mf-broadcast-ids", thisBatch.Select(m => m.Message.BroadcastMessageID).ToArray() } }))
				{
					Exception exception = null;

					try
					{
						this.handler(processingJob);
					}
					catch (Exception ex)
					{
						// The exception is captured, not rethrown. The batch has already been
						// swapped out, so failed messages are only reported, not retried here.
						exception = ex;
					}
					
					// Success and failure each raise one event that carries every message of the
					// batch.
					if (exception == null)
						processor.Manager.TriggerBroadcastEvent(new TaskManagerEventArgs(
							TaskManagerEventType.BroadcastsProcessed, 
							new[] { processor.Id }, 
							this.Type, 
							broadcasts: thisBatch.Select(b => b.Message)
						));
					else
						processor.Manager.TriggerBroadcastEvent(new TaskManagerEventArgs(
							TaskManagerEventType.BroadcastProcessingFailed, 
							new[] { processor.Id }, 
							this.Type, 
							broadcasts: thisBatch.Select(b => b.Message), 
							exception: exception
						));
				}
			}
		}

		/// <summary>
		/// The type of directive that this broadcast processor can handle.
		/// </summary>
		public override Type GetDirectiveType()
		{
			return typeof(TDirective);
		}
	}
}
