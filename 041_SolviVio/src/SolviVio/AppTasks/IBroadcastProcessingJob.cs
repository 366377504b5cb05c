using System;
using System.Collections.Generic;
using SolviVio.Configuration.Logging;
using Newtonsoft.Json;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Info of a processing job which can be used to control the job and access related information.
	/// </summary>
	public interface IBroadcastProcessingJob
	{
		/// <summary>
		/// Related broadcast messages.
		/// </summary>
		IReadOnlyList<IReceivedBroadcast> Messages { get; }

		/// <summary>
		/// Guid of the server to which these kind of messages are typically received.
		/// </summary>
		string CurrentServerGuid { get; }
	}

	/// <summary>
	/// Info of a processing job.
	/// </summary>
	public interface IBroadcastProcessingJob<out TDirective> : IBroadcastProcessingJob where TDirective : BroadcastDirective 
	{
		/// <summary>
		/// The broadcast messages.
		/// </summary>
		new IReadOnlyList<IReceivedBroadcast<TDirective>> Messages { get; }
	}
}
