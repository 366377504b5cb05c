using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MFilesAPI;
using SolviVio;
using SolviVio.AppTasks;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using SolviVio.Configuration.Logging.NLog.Configuration;
using SolviVio.Core;

namespace CyviRel.Host.Vaf
{
	/// <summary>The sample application's configuration: a property reference, a text and a secret.</summary>
	[DataContract]
	public class SampleConfiguration
	{
		/// <summary>The property the application stamps on new objects.</summary>
		[DataMember]
		[MFPropertyDef( Required = true )]
		public MFIdentifier StampProperty { get; set; } = "PD.Stamp";

		/// <summary>The text the stamp carries.</summary>
		[DataMember]
		public string StampText { get; set; } = "stamped";

		/// <summary>A secret only system administrators see.</summary>
		[DataMember]
		[Security( IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin, ViewBy = SecurityAttribute.UserLevel.SystemAdmin )]
		public string ApiKey { get; set; }

		/// <summary>Where and what the application logs.</summary>
		[DataMember]
		public NLogLoggingConfiguration Logging { get; set; } = new NLogLoggingConfiguration();
	}

	/// <summary>
	/// A small vault application on the framework's base classes: an event handler, a vault
	/// extension method, a state action and a task queue.
	/// </summary>
	public class SampleVaultApplication : ConfigurableVaultApplicationBase<SampleConfiguration>
	{
		/// <summary>What the application did, in order.</summary>
		public static readonly List<string> Journal = new List<string>();

		/// <summary>The application's task queue.</summary>
		[TaskQueue]
		public const string QueueId = "CyviRel.Host.Vaf.SampleVaultApplication.Queue";

		/// <summary>The task type that writes the journal.</summary>
		public const string TaskType = "Sample.Journal";

		/// <summary>The admin tool's command on the application: tells how many objects in the vault carry the stamp.</summary>
		public override IEnumerable<SolviVio.Configuration.AdminConfigurations.CustomDomainCommand> GetCommands( SolviVio.Configuration.AdminConfigurations.IConfigurationRequestContext context )
		{
			yield return new SolviVio.Configuration.AdminConfigurations.CustomDomainCommand
			{
				ID = "Sample.CountStamped",
				DisplayName = "Count stamped objects",
				Execute = ( requestContext, client ) => client.ShowMessage(
					$"{new MFSearchBuilder( requestContext.Vault ).PropertyNotMissing( this.Configuration.StampProperty ).FindEx().Count} objects stamped" )
			};
		}

		/// <summary>Logging starts with the application, from its configuration.</summary>
		protected override void StartApplication()
		{
			LogManager.Current = new NLogLogManager();
			LogManager.Initialize( this.PermanentVault, this.Configuration.Logging );
			base.StartApplication();
		}

		/// <summary>A saved configuration changes the logging too.</summary>
		protected override void OnConfigurationUpdated( SampleConfiguration oldConfiguration, bool isValid, bool updateExternals )
		{
			base.OnConfigurationUpdated( oldConfiguration, isValid, updateExternals );
			LogManager.UpdateConfiguration( this.Configuration.Logging );
		}

		/// <summary>Keeps the metadata structure cache fresh from the user and group events.</summary>
		protected override IMetadataStructureCacheEventSink CreateMetadataStructureCacheEventSink( Vault vault, SolviVio.MetadataCache.IMetadataStructureCacheUpdate cache )
			=> new SolviVio.MetadataCache.MetadataStructureCacheEventSink( cache );

		/// <summary>Event tracing for Windows is not there off Windows: no execution tracer.</summary>
		protected override IExecutionTrace CreateExecutionTracer() => null;

		[EventHandler( MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize )]
		public void Stamp( EventHandlerEnvironment env )
		{
			var stamp = this.Configuration.StampProperty;
			Journal.Add( $"created {env.ObjVerEx.Title}" );
			LogManager.GetLogger( this.GetType() ).Info( $"Stamping {env.ObjVerEx.Title}" );
			if( !stamp.IsResolved )
				return;
			// An error here cancels the creation, as the server does.
			if( string.IsNullOrEmpty( this.Configuration.StampText ) )
				throw new InvalidOperationException( "The stamp cannot be empty." );
			var value = new PropertyValue { PropertyDef = stamp.ID };
			value.Value.SetValue( MFDataType.MFDatatypeText, this.Configuration.StampText );
			env.Vault.ObjectPropertyOperations.SetProperty( env.ObjVer, value );
		}

		[EventHandler( MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize, Class = "CL.Memo" )]
		public void MemoCreated( EventHandlerEnvironment env )
		{
			Journal.Add( $"memo {env.ObjVerEx.Title}" );
		}

		[PropertyValueValidation( "PD.Stamp" )]
		public bool ValidateStamp( PropertyEnvironment env, out string message )
		{
			message = "The stamp cannot be empty.";
			return !string.IsNullOrEmpty( env.PropertyValue.Value.DisplayValue );
		}

		[PropertyAutomaticNumbering( "PD.Number" )]
		public TypedValue NextNumber( PropertyEnvironment env )
		{
			var next = new TypedValue();
			var last = env.LastUsed == null || env.LastUsed.IsNULL() ? 0 : (int)env.LastUsed.Value;
			next.SetValue( MFDataType.MFDatatypeInteger, last + 1 );
			return next;
		}

		[StatePreConditions( "ST.Approved" )]
		public bool CanApprove( StateEnvironment env, out string message )
		{
			message = "Only stamped objects can be approved.";
			return env.ObjVerEx.HasValue( this.Configuration.StampProperty.ID );
		}

		[StateAction( "ST.Approved" )]
		public void Approved( StateEnvironment env )
		{
			Journal.Add( $"approved {env.ObjVerEx.Title}" );
		}

		[VaultExtensionMethod( "Sample.Echo", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone )]
		public string Echo( EventHandlerEnvironment env )
		{
			return "echo: " + env.Input;
		}

		[VaultAnonymousExtensionMethod( "Sample.Hook" )]
		public AnonymousExtensionMethodResult Hook( EventHandlerEnvironment env )
		{
			return new AnonymousExtensionMethodResult { OutputBytesValue = System.Text.Encoding.UTF8.GetBytes( "hook: " + env.Input ) };
		}

		[VaultExtensionMethod( "Sample.Queue", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone )]
		public string Queue( EventHandlerEnvironment env )
		{
			return this.TaskManager.AddTask( env.Vault, QueueId, TaskType, new TaskDirective { UserId = env.CurrentUserID } );
		}

		/// <summary>Attempts of flaky tasks by task ID.</summary>
		private readonly Dictionary<string, int> attempts = new Dictionary<string, int>();

		/// <summary>Fails twice with a retry request, then succeeds.</summary>
		[TaskProcessor( QueueId, "Sample.Flaky" )]
		public void ProcessFlaky( ITaskProcessingJob<TaskDirective> job )
		{
			lock( this.attempts )
			{
				this.attempts.TryGetValue( job.TaskInfo.TaskID, out var count );
				this.attempts[ job.TaskInfo.TaskID ] = ++count;
				if( count < 3 )
					throw new AppTaskException( TaskProcessingJobResult.Retry );
				job.Commit( vault => Journal.Add( $"flaky task {job.TaskInfo.TaskID} done after {count} attempts" ) );
			}
		}

		/// <summary>Fails for good.</summary>
		[TaskProcessor( QueueId, "Sample.Fail" )]
		public void ProcessFail( ITaskProcessingJob<TaskDirective> job )
		{
			throw new AppTaskException( TaskProcessingJobResult.Fatal );
		}

		/// <summary>Receives the broadcasts every server gets.</summary>
		[BroadcastProcessor( "Sample.Hello" )]
		public void Hello( IBroadcastProcessingJob<BroadcastDirective> job )
		{
			Journal.Add( $"broadcast received: {job.Messages.Count}" );
		}

		[TaskProcessor( QueueId, TaskType )]
		public void ProcessJournal( ITaskProcessingJob<TaskDirective> job )
		{
			job.Commit( vault => Journal.Add( $"task {job.TaskInfo.TaskID} processed for user {job.Directive.UserId}" ) );
		}
	}
}
