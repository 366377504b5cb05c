/*
 * Bundles one batch of received broadcasts with the current server's guid for a handler. The
 * generic subclass keeps the same list under two views: the base untyped one and a strongly typed
 * one.
 */
using System.Collections.Generic;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Message processing job.
	/// </summary>
	abstract class BroadcastProcessingJob : IBroadcastProcessingJob
	{
		public IReadOnlyList<IReceivedBroadcast> Messages { get; }

		public string CurrentServerGuid { get; }

		internal BroadcastProcessingJob(
			IReadOnlyList<IReceivedBroadcast> messages,
			string currentServerGuid
		)
		{
			Messages = messages;
			CurrentServerGuid = currentServerGuid;
		}
	}

	/// <summary>
	/// Message processing job with strongly typed broadcast directives.
	/// </summary>
	class BroadcastProcessingJob<TDirective> : BroadcastProcessingJob, IBroadcastProcessingJob<TDirective>
		where TDirective : BroadcastDirective
	{
		/// <summary>
		/// Hides the base property. Both properties return the same list instance, so either
		/// interface sees identical messages.
		/// </summary>
		public new IReadOnlyList<IReceivedBroadcast<TDirective>> Messages { get; }

		public BroadcastProcessingJob(
			IReadOnlyList<IReceivedBroadcast<TDirective>> messages,
			string currentServerGuid
		)
			: base(messages, currentServerGuid)
		{
			this.Messages = messages;
		}
	}
}
