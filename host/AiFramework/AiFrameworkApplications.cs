using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using CyviRel.AIVaultAppFramework.Dashboards.Logging.Commands;
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.AIVaultAppFramework.VaultApplications;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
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

	/// <summary>Configuration of one instance of the sample logging service: its per-instance logging.</summary>
	[DataContract]
	public class SampleLoggingConfiguration : IInstanceConfiguration
	{
		[DataMember( Name = "enabled" )]
		public bool Enabled { get; set; } = true;

		[DataMember( Name = "displayName" )]
		public string DisplayName { get; set; } = "<New Configuration>";

		[DataMember( Name = "description" )]
		public string Description { get; set; } = "";

		[DataMember( Name = "logging" )]
		public MultiInstanceNLogConfiguration Logging { get; set; } = new MultiInstanceNLogConfiguration();
	}

	/// <summary>
	/// A configurable service whose admin dashboard offers the log commands: download the logs,
	/// show and retrieve the latest entries.
	/// </summary>
	public class SampleLoggingService : MultiInstanceConfigurableService<SampleLoggingConfiguration>
	{
		public SampleLoggingService( IOperationContext operationContext, VaultApplication vaultApplication )
			: base( operationContext, vaultApplication ) { }

		public override string Name => "Sample logging";

		public override Guid Guid => new Guid( "0f6c1f5e-2a7b-4c43-9d0e-3b51a7c2e802" );

		public LoggingDashboardCommandProvider<SampleLoggingConfiguration> LogCommands => new LoggingDashboardCommandProvider<SampleLoggingConfiguration>( this );

		public override string ExecuteCustomExtensionMethod( IOperationContext operationContext, string instance, string method, Dictionary<string, object> inputs ) =>
			this.LogCommands.TryExecuteLoggingExtensionMethod( operationContext, instance, method, inputs, out var output )
				? output
				: base.ExecuteCustomExtensionMethod( operationContext, instance, method, inputs );
	}

	/// <summary>
	/// An application on the task-managing base: one task queue with a task and a broadcast
	/// processor that write a journal; its services are the transaction runner and a logging service.
	/// </summary>
	public class SampleTaskApplication : VaultApplicationWithTaskManager
	{
		/// <summary>What the application's processors did, in order.</summary>
		public static readonly List<string> Journal = new List<string>();

		[TaskQueue]
		public const string QueueId = "CyviRel.Host.AiFramework.SampleTaskApplication.Queue";

		public const string TaskType = "Sample.Index";

		public const string BroadcastType = "Sample.Refresh";

		private SampleLoggingService loggingService;

		public override IEnumerable<IService> Services => this.vaultTransactionRunner == null ? null : new IService[] { this.vaultTransactionRunner, this.loggingService };

		protected override void CreateServices( IOperationContext operationContext ) => this.loggingService = new SampleLoggingService( operationContext, this );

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
