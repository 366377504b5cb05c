/*
 * Hosts the discovery batch processor and coordinates server nodes through one concurrent
 * broadcast task queue. The Broadcast* methods post directives to BroadcastQueueId, and the
 * attributed handlers on the other nodes receive them, skipping broadcasts from their own node.
 * Register, unregister and cancel broadcasts go straight to BatchProcessor, while status
 * broadcasts update what this node knows of other nodes. CreateServices assigns BatchProcessor and
 * NodeStatus, which the handlers and status reports depend on. Initialize then announces this node
 * with a status report.
 */
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Helpers.Directives;
using CyviRel.BatchProcessor.Models;
using CyviRel.Discovery.BatchProcessor;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Discovery.Logging;
using SolviVio.AppTasks;
using MFilesAPI;
using System;
using System.Linq;

namespace CyviRel.Discovery
{
	/// <summary>
	/// Our app.
	/// </summary>
	public class Application : BatchProcessorApplication<DiscoveryConfiguration>
	{
		/// <summary>
		/// App GUID - Unique, but consistent across runs.
		/// </summary>
		public static Guid AppGuid { get; } = new Guid("3A5125DD-4215-427C-8644-1E47DAE71AAF");
		/// <summary>
		/// Queue ID for the task queue.
		/// </summary>
		[TaskQueue( Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent )]
		public const string BroadcastQueueId = "CyviRel.Discovery.Task.Broadcast";

		/// <summary>
		/// Receives the broadcast posted by BroadcastRegisterProcessors on another node; the filter
		/// mode means only other nodes run this handler.
		/// </summary>
		[BroadcastProcessor( BroadcastQueueId, CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.RegisterTaskQueues,
			FilterMode = BroadcastFilterMode.SkipBroadcastsFromThisNode )]
		internal void RegisterTaskQueues( IBroadcastProcessingJob<InstanceDirective> job )
		{
			BatchProcessor.RegisterTaskQueuesTask( job );
		}

		/// <summary>
		/// The whole job is handed to the batch processor unchanged, as for the other instance
		/// broadcasts.
		/// </summary>
		[BroadcastProcessor( BroadcastQueueId, CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.UnregisterTaskQueues,
			FilterMode = BroadcastFilterMode.SkipBroadcastsFromThisNode )]
		internal void UnregisterTaskQueues( IBroadcastProcessingJob<InstanceDirective> job )
		{
			BatchProcessor.UnregisterTaskQueuesTask( job );
		}

		[BroadcastProcessor( BroadcastQueueId, CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.CancelInstanceToken,
			FilterMode = BroadcastFilterMode.SkipBroadcastsFromThisNode )]
		internal void CancelInstanceTokenTask( IBroadcastProcessingJob<InstanceDirective> job )
		{
			BatchProcessor.CancelInstanceTokenTask( job );
		}

		/// <summary>
		/// A report only records the sender's status and sends nothing back, so reports never cause
		/// further broadcasts.
		/// </summary>
		[BroadcastProcessor( BroadcastQueueId, CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.StatusReport,
			FilterMode = BroadcastFilterMode.SkipBroadcastsFromThisNode )]
		internal void HandleStatusReportBroadcast( IBroadcastProcessingJob<StatusBroadcastDirective> job )
		{
			UpdateOtherInstancesStatus( job );
		}

		/// <summary>
		/// A request is answered with a report, which the receivers handle in
		/// HandleStatusReportBroadcast without replying, ending the exchange.
		/// </summary>
		[BroadcastProcessor( BroadcastQueueId, CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.StatusRequest,
			FilterMode = BroadcastFilterMode.SkipBroadcastsFromThisNode )]
		internal void HandleStatusRequestBroadcast( IBroadcastProcessingJob<StatusBroadcastDirective> job )
		{
			UpdateOtherInstancesStatus( job );
			// Update when the last status request has been sent, to prevent sending too many status requests and status reports.
			SetStatusRequested( job.Messages.Max( msg => msg.Directive.SentAt ) );

			// Send status report.
			SendStatusBroadcast( CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.StatusReport );
		}

		public void SendStatusBroadcast( string type )
		{
			// Any type other than a request or a report is rejected before anything is sent.
			if( type != CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.StatusRequest
				&& type != CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.StatusReport )
			{
				throw new ArgumentException();
			}

			try
			{
				// Before the task manager exists, or while it shuts down, the method returns
				// without sending.
				if( taskManager == null || taskManager.IsShuttingDown )
				{
					return;
				}

				var directive = new StatusBroadcastDirective() { NodeStatus = NodeStatus };
				BroadcastTask( BroadcastQueueId, type, directive );

				// Only requests advance statusLastRequested, and only after BroadcastTask
				// returned, so a failed send keeps the previous time.
				if( type == CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.StatusRequest )
				{
					statusLastRequested = DateTime.UtcNow;
				}
			}
			catch( Exception e ) when( !taskManager.IsShuttingDown )
			{
				// Outside shutdown, send failures are logged and swallowed so that callers such as
				// Initialize carry on; during shutdown the filter lets them propagate.
				logger?.Error( e, $"Failed to send status broadcast" );
			}
		}

		/// <summary>
		/// Returns false when nothing was sent because there is no task manager or the queue is not
		/// registered; true only means the broadcast was posted.
		/// </summary>
		public override bool BroadcastRegisterProcessors( string instanceId )
		{
			// The null-conditional call yields null when taskManager is null, which the check
			// treats like an unregistered queue.
			var queueRegistered = taskManager?.IsQueueRegistered( BroadcastQueueId );
			if( !queueRegistered.HasValue || !( queueRegistered.Value ) )
			{
				return false;
			}

			var directive = new InstanceDirective() { InstanceId = instanceId };
			BroadcastTask( BroadcastQueueId, CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.RegisterTaskQueues, directive );

			return true;
		}

		/// <summary>
		/// Same guard and return contract as BroadcastRegisterProcessors.
		/// </summary>
		public override bool BroadcastUnregisterProcessors( string instanceId )
		{
			var queueRegistered = taskManager?.IsQueueRegistered( BroadcastQueueId );
			if( !queueRegistered.HasValue || !( queueRegistered.Value ) )
			{
				return false;
			}

			var directive = new InstanceDirective() { InstanceId = instanceId };
			BroadcastTask( BroadcastQueueId, CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.UnregisterTaskQueues, directive );

			return true;
		}

		public override bool BroadcastCancelToken( string instanceId )
		{
			var queueRegistered = taskManager?.IsQueueRegistered( BroadcastQueueId );
			if( !queueRegistered.HasValue || !( queueRegistered.Value ) )
			{
				return false;
			}

			var directive = new InstanceDirective() { InstanceId = instanceId };
			BroadcastTask( BroadcastQueueId, CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.CancelInstanceToken, directive );

			return true;
		}

		/// <summary>
		/// Version string.
		/// </summary>
		public static string VersionString { get => "26.8.2.0"; }

		public Application() : base() { }

		protected override void CreateServices( CyviRel.Extensibility.Applications.IOperationContext operationContext )
		{
			var batchProcessorService = new DiscoveryService( operationContext, this );
			BatchProcessor = batchProcessorService;
			// Uses the server ID of the vault attachment marked current, or the string form of
			// Guid.Empty when none is.
			var serverGuid = ( ApplicationContext.PermanentVault.GetVaultServerAttachments().Cast<VaultServerAttachment>().FirstOrDefault( v => v.IsCurrent )?.ServerID ) ?? Guid.Empty.ToString();
			var isIndexingPriority = ApplicationContext.ServerAccess.ObjectIndexes.HasIndexingResponsibility();
			// NodeStatus is built only once, so later calls keep the first OnlineSince, ServerGuid
			// and IsMainNode, while Initialize below always gets the freshly read values.
			if (NodeStatus == null)
			{
				NodeStatus = new NodeStatus()
				{
					OnlineSince = DateTime.UtcNow,
					ServerGuid = serverGuid,
					IsMainNode = isIndexingPriority
				};
			}
			BatchProcessor.Initialize( serverGuid, isIndexingPriority );
		}

		/// <summary>
		/// Constructs a new instance.
		/// </summary>
		/// <param name="applicationContext"></param>
		internal Application( CyviRel.Extensibility.Applications.IApplicationContext applicationContext ) : this()
		{
			ApplicationContext = applicationContext;
		}

		/// <summary>
		/// Initializes our app in an individual thread.
		/// </summary>
		/// <param name="operationContext">An object that provides contextual information for an app operation.</param>
		/// <param name="applicationContext">Our application's context.</param>
		public override void Initialize( CyviRel.Extensibility.Applications.IOperationContext operationContext, CyviRel.Extensibility.Applications.IApplicationContext applicationContext )
		{
			// Initialize the base class.
			base.Initialize( operationContext, applicationContext );
			// Broadcast the status report.
			SendStatusBroadcast( CyviRel.BatchProcessor.Helpers.BroadcastTypes.TaskType.StatusReport );
		}

		/// <summary>
		/// Reports if a repository is unavailable or available. 
		/// </summary>
		/// <param name="repoId">Repository id.</param>
		/// <returns>true if repository is available, false if offline or unavailable.</returns>
		public bool IsRepositoryInWorkingOrder( string repoId ) => ApplicationContext.ServerAccess.RepositoryConnectors.GetConnectionStatus( repoId ).State ==
			CyviRel.Extensibility.ExternalRepositories.ConnectionState.Connected;
	}
}
