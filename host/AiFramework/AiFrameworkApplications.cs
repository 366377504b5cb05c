using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CyviRel.AIVaultAppFramework.VaultApplications;
using CyviRel.Extensibility.Applications;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using SolviVio.AppTasks;

namespace CyviRel.Host.AiFramework
{
	/// <summary>
	/// The server's routing of an application's own vault extension method calls
	/// (ExecuteVaultExtensionMethodEx) to the service of the loaded application that the call names,
	/// inside an operation of its own; what the service throws comes back as a COM error.
	/// </summary>
	public static class ServiceMethodRouting
	{
		public static void Attach( Vault vault, Func<IApplication> application )
		{
			vault.ExtensionMethodOperations.ServiceMethodRunner = ( applicationGuid, serviceGuid, instance, method, input ) =>
			{
				var service = application()?.Services?.OfType<IExtensionMethodTarget>()
					.FirstOrDefault( s => string.Equals( ( (IService)s ).Guid.ToString(), serviceGuid, StringComparison.OrdinalIgnoreCase ) )
					?? throw new COMException( "No service " + serviceGuid + " in application " + applicationGuid );
				var operation = new HostOperationContext( vault );
				if( !service.CheckExtensionMethodAccess( operation, instance, method ) )
					throw new COMException( "Access denied to " + method );
				try
				{
					return service.ExecuteExtensionMethod( operation, instance, method, input );
				}
				catch( Exception e ) when( !( e is COMException ) )
				{
					throw new COMException( e.Message );
				}
			};
		}
	}

	/// <summary>
	/// An application on the task-managing base: one task queue with a task and a broadcast
	/// processor that write a journal; the transaction runner is one of its services.
	/// </summary>
	public class SampleTaskApplication : VaultApplicationWithTaskManager
	{
		/// <summary>What the application's processors did, in order.</summary>
		public static readonly List<string> Journal = new List<string>();

		[TaskQueue]
		public const string QueueId = "CyviRel.Host.AiFramework.SampleTaskApplication.Queue";

		public const string TaskType = "Sample.Index";

		public const string BroadcastType = "Sample.Refresh";

		public override IEnumerable<IService> Services => this.vaultTransactionRunner == null ? null : new IService[] { this.vaultTransactionRunner };

		protected override void CreateServices( IOperationContext operationContext ) { }

		[TaskProcessor( QueueId, TaskType )]
		public void Index( ITaskProcessingJob<TaskDirective> job )
		{
			lock( Journal )
				Journal.Add( $"task {job.TaskInfo.TaskID} processed" );
		}

		[BroadcastProcessor( QueueId, BroadcastType )]
		public void Refresh( IBroadcastProcessingJob<BroadcastDirective> job )
		{
			lock( Journal )
				Journal.Add( "broadcast received" );
		}

		public TaskManager TaskManager => this.taskManager;

		public CyviRel.AIVaultAppFramework.Helpers.VaultTransactionRunner TransactionRunner => this.vaultTransactionRunner;

		public void Queue() => this.AddTask( QueueId, TaskType );

		public void Broadcast() => this.BroadcastTask( QueueId, BroadcastType );

		public bool CancelPending() => this.CancelPendingTasks();
	}

	/// <summary>The same application behind the licence check.</summary>
	public class SampleLicensedTaskApplication : LicensedVaultApplicationWithTaskManager
	{
		[TaskQueue]
		public const string QueueId = "CyviRel.Host.AiFramework.SampleLicensedTaskApplication.Queue";

		public const string TaskType = "Sample.Index";

		public bool ServicesCreated { get; private set; }

		public TaskManager TaskManager => this.taskManager;

		protected override void CreateServices( IOperationContext operationContext ) => this.ServicesCreated = true;

		[TaskProcessor( QueueId, TaskType )]
		public void Index( ITaskProcessingJob<TaskDirective> job ) { }

		public void Queue() => this.AddTask( QueueId, TaskType );
	}
}
