using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using SolviVio.AdminConfigurations;
using SolviVio.AppTasks;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.JsonEditor;
using MFilesAPI;

namespace SolviVio.Core
{
	/// <summary>
	/// Base for implementing a vault application capable of handling configuration in a standard way.
	/// </summary>
	/// <typeparam name="TSecureConfiguration">The type of the configuration structure.</typeparam>
	public class ConfigurableVaultApplicationBase<TSecureConfiguration>
		: VaultApplicationBase, IUsesAdminConfigurations, IUsesVaultExtensionMethods, IConfigurationDomainNode
		where TSecureConfiguration : class, new()
	{
		/// <summary>
		/// The configuration.
		/// </summary>
		protected TSecureConfiguration Configuration
		{
			get;
			set;
		}

		/// <summary>
		/// The manager instance used for loading configuration.
		/// </summary>
		protected SecureConfigurationManager<TSecureConfiguration> ConfManager
		{
			get;
			private set;
		}

		/// <summary>
		/// Creates an instance of the application.
		/// </summary>
		protected ConfigurableVaultApplicationBase()
			: base()
		{
			// Runs during base construction of a subclass, so an override of
			// GetConfigurationManager must not rely on fields the subclass constructor sets.
			this.ConfManager = this.GetConfigurationManager();
		}


		/// <summary>
		/// Returns the configuration manager instance to use with this application.
		/// Override these if something different is needed.
		/// </summary>
		/// <returns></returns>
		protected virtual SecureConfigurationManager<TSecureConfiguration> GetConfigurationManager()
		{
			return new SecureConfigurationManager<TSecureConfiguration>( this.GetType().FullName, "configuration" );
		}

		private readonly object confLoadLock = new object();

		/// <summary>
		/// Called to load the configuration when the application is being attached.
		/// </summary>
		/// <remarks>
		/// Subclasses <i>must</i> call this base implementation if overriden.
		/// </remarks>
		/// <param name="vault">
		/// The vault. Application is attached at this point, but no other init operations
		/// (id loading, permanent object ref attacting etc.) have not been done at this point.
		/// </param>
		protected override void PopulateConfigurationObjects( Vault vault )
		{
			// Shares confLoadLock with SaveConfiguration and UpdateConfigurationFromVault so
			// Configuration and configurationLastLoaded always change together.
			lock( this.confLoadLock )
			{
				// Parse errors are swallowed at attach time, leaving Configuration null; IsValid
				// then reports false instead of the attach failing.
				this.Configuration = LoadConfiguration( vault, throwParseErrors: false );
				// This timestamp is compared against broadcast SentAt values; a broadcast sent
				// before this load is ignored as already covered.
				this.configurationLastLoaded = DateTime.UtcNow;
			}
		}


		private DateTime configurationLastLoaded = DateTime.MinValue;


		/// <summary>
		/// Loads the configuration. Use this when reading configuration elsewhere e.g. during a save config operation.
		/// </summary>
		/// <returns></returns>
		protected TSecureConfiguration LoadConfiguration( Vault vault, bool throwParseErrors = true )
		{
			var confJson = this.ConfManager.LoadText( vault );

			// Empty or whitespace-only storage is treated as an empty JSON object, so a fresh
			// vault deserializes to default settings.
			if( string.IsNullOrWhiteSpace( confJson ) )
				confJson = "{}";

			try
			{
				return this.ConfManager.Deserialize( confJson );
			}
			catch( Exception )
			{
				// With throwParseErrors false, any deserialization failure yields null rather than
				// a default instance.
				if( !throwParseErrors )
					return null;

				throw;
			}
		}


		/// <summary>
		/// Called when configuration is updated either by saving configuration
		/// locally or because a configuration update is received from another
		/// server within a multi-server setup.
		/// </summary>
		/// <param name="updateExternals">True if the update should be made to external
		/// systems too (e.g. write the change back to a file system file if vault
		/// configuration is in use). False if only the internal configurations
		/// should be updated.</param>
		[Obsolete( "Use OnConfigurationUpdated( TSecureConfiguration oldConfiguration, bool isValid, bool updateExternals ) instead." )]
		protected virtual void OnConfigurationUpdated( TSecureConfiguration oldConfiguration, bool updateExternals )
		{
		}

		/// <summary>
		/// Called when configuration is updated either by saving configuration
		/// locally or because a configuration update is received from another
		/// server within a multi-server setup.
		/// </summary>
		/// <param name="oldConfiguration">The configuration in use prior to updating.</param>
		/// <param name="isValid">True if the updated configuration exists and is valid.</param>
		/// <param name="updateExternals">True if the update should be made to external
		/// systems too (e.g. write the change back to a file system file if vault
		/// configuration is in use). False if only the internal configurations
		/// should be updated.</param>
		protected virtual void OnConfigurationUpdated( TSecureConfiguration oldConfiguration, bool isValid, bool updateExternals )
		{
		}

		/// <summary>
		/// Creates the storage for client operations for configuration.
		/// </summary>
		/// <returns>The configuration storage instance.</returns>
		protected sealed override IConfigurationStorage CreateConfigurationStorage()
		{
			return this.ConfManager.Storage;
		}

		/// <summary>
		/// Validates metadata structure reference attributes and reports possible issues.
		/// </summary>
		/// <param name="config">TSecureConfiguration object to be validated.</param>
		/// <returns>true, if the configuration is valid. Othewise false.</returns>
		protected virtual bool ValidateConfigurationAttributes( Vault vault, TSecureConfiguration config, out ValidationResultForValidation result )
		{
			// Each ValidateItem call is placed before "&& isValid" so every item is still
			// validated and reported after an earlier failure.
			bool isValid = true;

			result = new ValidationResultForValidation();

			// Configuration class (this application)
			isValid = MetadataStructureValidator.ValidateItem(
				vault,
				@"" + this.GetID(),
				config,
				result,
				null,
				this.ValidationRecursionLimit
			) && isValid;

			// Other classes defined within this app.
			foreach( var type in this.GetType().Assembly.GetLoadableTypes() )
			{
				// Compiler-generated types such as closures and iterator state machines carry no
				// metadata references of their own.
				if( type.IsDefined( typeof( CompilerGeneratedAttribute ), inherit: false ) )
					continue; // Skip compiler-generated bits.

				if( type.IsNested )
					continue; // Skip nested types, as they're only app components

				isValid = MetadataStructureValidator.ValidateItem(
					vault,
					@"" + type.FullName,
					type,
					result,
					null,
					this.ValidationRecursionLimit
				) && isValid;
			}

			return isValid;
		}

		/// <summary>
		/// Define the action when attempting to validate the metadata structure.
		/// 
		/// Normally, we can rely on attribute validation specifically and have the application used in filter conditions e.g. VaultApplicationProperties. 
		/// But sometimes, there is a need to have more control over the validity of the configuration. In such a scenario, this method will allow 
		/// that through virtual over-riding.
		/// </summary>
		/// <param name="vault">The source vault.</param>
		/// <returns>Details of whether the configuration is valid or not.</returns>
		protected override ValidationResultBase ValidateMetadataStructure( Vault vault )
		{
			ValidationResultForValidation result = new ValidationResultForValidation();

			// The configuration of this app is only validating based upon metadata structure items.
			// Other attributes will be ignored, e.g. DataContract, StringLength attributes won't be validated.
			this.ValidateConfigurationAttributes( vault, this.Configuration, out result );
			
			return result;
		}

		/// <summary>
		/// Validates the task manager.
		/// </summary>
		/// <returns>The validation findings.</returns>
		protected virtual IEnumerable<ValidationFinding> ValidateTaskManager()
		{
			if( this.TaskManager == null )
				yield break;

			var missingDataContract =
				new AppTasks.DirectiveValidator()
					.GetDirectivesMissingDataContractAttribute( this.TaskManager );

			// Only a warning is produced here, but IsValid treats warnings like errors, so such
			// directives make the status a problem.
			if( missingDataContract.Length > 0 )
			{
				yield return new ValidationFinding
					(
						ValidationFindingType.Warning,
						"Application",
						"Task Manager",
						"Directive Implementation",
						"The following directive types are not decorated with a [DataContract] attribute, and may lose data during serialization/deserialization.\n"
						+ string.Join( "\n", missingDataContract.Select( t => t.FullName ) )
					);
			}
		}

		/// <summary>
		/// Performs custom validation over and above the subsystem automatic validation.
		/// </summary>
		/// <param name="vault">The target vault.</param>
		/// <param name="config">The configuration to validate.</param>
		/// <returns>The validation findings.</returns>
		protected virtual IEnumerable<ValidationFinding> CustomValidation( Vault vault, TSecureConfiguration config )
		{
			yield break;
		}

		/// <summary>
		/// Checks whether the application configuration exists and is valid.
		/// </summary>
		/// <param name="vault">The target vault.</param>
		/// <returns>True if the configuration exists and is valid, false if not.</returns>
		public virtual bool IsValid( Vault vault )
		{
			// A null Configuration means loading failed or nothing could be parsed.
			if( this.Configuration == null )
				return false;

			try
			{
				ValidationResultForValidation result;
				if( !this.ValidateConfigurationAttributes( vault, this.Configuration, out result ) )
					return false;

				// Warnings count as invalid here too, not only errors.
				return
					!this.CustomValidation( vault, this.Configuration )
						.Concat( this.ValidateTaskManager() )
						.Any( f => f.Type == ValidationFindingType.Error || f.Type == ValidationFindingType.Warning );
			}
			catch( Exception )
			{
				return false;
			}
		}

		/// <summary>
		/// Initializes the admin configurations.
		/// </summary>
		/// <param name="adminConfigurations">The admin configurations.</param>
		public virtual void InitializeAdminConfigurations( IAdminConfigurations adminConfigurations )
		{
			adminConfigurations.AddRootNode( this );
		}

		/// <summary>
		/// Checks for capabilities.
		/// </summary>
		/// <returns>The capabilities.</returns>
		public virtual ConfigurationDomain.Capabilities GetCapabilities()
		{
			return
				ConfigurationDomain.Capabilities.HasDashboard
				| ConfigurationDomain.Capabilities.HasEditableConfiguration
				| ConfigurationDomain.Capabilities.HasValidate
				| ConfigurationDomain.Capabilities.Schema
				| ConfigurationDomain.Capabilities.HasStatusSummary
				| ConfigurationDomain.Capabilities.HasCustomCommands
				;
		}

		/// <summary>
		/// Gets the unique identifier for the instance.
		/// </summary>
		/// <returns>The identifier.</returns>
		public virtual string GetID()
		{
			return ApplicationDefinition.Guid.ToString( "N" );
		}

		/// <summary>
		/// Gets the name for the domain.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>The name.</returns>
		public virtual string GetName( IConfigurationRequestContext context )
		{
			return ApplicationDefinition.Name;
		}

		/// <summary>
		/// Gets the description for this instance.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>The description.</returns>
		public virtual string GetDescription( IConfigurationRequestContext context )
		{
			return ApplicationDefinition.Description ?? "";
		}

		public virtual int GetSortPriority( IConfigurationRequestContext context )
		{
			return 10;
		}

		/// <summary>
		/// Gets the sub nodes for this instance.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>The sub security nodes.</returns>
		public virtual IEnumerable<IConfigurationDomainNode> GetSubDomainNodes( IConfigurationRequestContext context )
		{
			throw new NotImplementedException( "GetSubDomainNodes" );
		}

		/// <summary>
		/// Gets the details for the dashboard.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>The dashboard content.</returns>
		public virtual string GetDashboardContent( IConfigurationRequestContext context )
		{
			StatusDashboard result = new StatusDashboard();

			result.AddContent(
			$@"
					<table style='margin:12px;color:#333;'>
						<tbody>
							<tr>
								<td>Application Name:</td>
								<td>{ApplicationDefinition.Name}</td>
							</tr>
							<tr>
								<td>Version:</td>
								<td>{ApplicationDefinition.Version}</td>
							</tr>
							<tr>
								<td>Publisher:</td>
								<td>{ApplicationDefinition.Publisher}</td>
							</tr>
							<tr>
								<td>Description:</td>
								<td>{ApplicationDefinition.Description}</td>
							</tr>
						</tbody>
					</table>" );

			return result.ToString();
		}

		/// <summary>
		/// Gets the configuration for this instance.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>Configuration as a string.</returns>
		public virtual string GetConfiguration( IConfigurationRequestContext context )
		{
			return this.ConfManager.LoadRedactedText( context );
		}

		/// <summary>
		/// Saves the configuration for this instance.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="configuration">The configuration.</param>
		/// <param name="clientOps">Client operations.</param>
		public virtual void SaveConfiguration( IConfigurationRequestContext context, string configuration, ClientOperations clientOps )
		{

			// Save, attach-time load and broadcast-driven reload all hold this lock, so a reload
			// cannot interleave with a save.
			lock( this.confLoadLock )
			{
				var oldConfig = this.Configuration;
				var oldConfigLastLoaded = this.configurationLastLoaded;

				// The saved text is stored before the broadcast and callbacks; if any of those
				// throws, only the in-memory state is rolled back below, not the stored text.
				this.Configuration = this.ConfManager.SaveRedactedText( context, configuration );
				this.configurationLastLoaded = DateTime.UtcNow;

				// Refreshes the admin console node so it shows the new configuration state.
				clientOps.UpdateDomain( null );
				try
				{
					// Try to send a broadcast to the rest of the servers, if
					// we have the configuration change broadcast handler:
					if( this.TaskManager != null )
					{
						var broadcastQueueId = this.TaskManager.GetDefaultBroadcastQueueId();
						// A broadcast is sent only when the default broadcast queue is registered
						// and has a ConfigurationUpdater processor; otherwise other servers are
						// not told.
						if( this.TaskManager.IsQueueRegistered( broadcastQueueId ) )
						{
							var broadcastQueue = this.TaskManager.GetQueue( broadcastQueueId );
							if( broadcastQueue.GetBroadcastProcessors().Any( bp => bp.Type == ConfigurationUpdater.BroadcastType ) )
							{
								this.TaskManager.SendBroadcast( context.Vault, ConfigurationUpdater.BroadcastType );
							}
						}
					}

					// Validity is checked against PermanentVault, not the request's vault.
					var valid = this.IsValid( this.PermanentVault );
					this.OnConfigurationUpdated( oldConfig, valid, true );

#pragma warning disable CS0618 // Type or member is obsolete
					// The obsolete overload is still called so older overrides keep working; both
					// overloads run on each update.
					this.OnConfigurationUpdated( oldConfig, true );
#pragma warning restore CS0618 // Type or member is obsolete
				}
				catch( Exception )
				{
					// Revert to old config.
					this.Configuration = oldConfig;
					this.configurationLastLoaded = oldConfigLastLoaded;
					throw;
				}
			}
		}

		/// <summary>
		/// Gets the configuration schema for the domain.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>The schema.</returns>
		public virtual Schema GetConfigurationSchema( IConfigurationRequestContext context )
		{
			return this.ConfManager.GetSchema( context );
		}

		/// <summary>
		/// Validates the specified configuration.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="configuration">The configutation</param>
		/// <returns>Any validation items.</returns>
		public IEnumerable<ValidationFinding> Validate( IConfigurationRequestContext context, string configuration = null )
		{
			try
			{
				TSecureConfiguration config;

				// An empty or whitespace argument means validate what is currently stored; a parse
				// failure then becomes the single error finding below.
				if( string.IsNullOrWhiteSpace( configuration ) )
					config = this.LoadConfiguration( context.Vault, true );
				else
					config = this.ConfManager.Deserialize( configuration );

				ValidationResultForValidation result;
				this.ValidateConfigurationAttributes( context.Vault, config, out result );

				var customResults = this.CustomValidation( context.Vault, config );
				var taskManagerResults = this.ValidateTaskManager();

				// The findings are lazy sequences; custom and task manager validation run when the
				// caller enumerates them, outside this try block.
				bool checkUnsafeDirectives = true;

				return result.GetAsValidationFindings( checkUnsafeDirectives )
					.Concat( taskManagerResults )
					.Concat( customResults );
			}
			catch( Exception ex )
			{
				// Exceptions are turned into one error finding including the stack trace instead
				// of being thrown to the admin console.
				var fail =
					new ValidationFinding(
						ValidationFindingType.Error,
						"Configuration",
						$"{ex.Message}\n\n{ex.StackTrace}" );

				return new[] { fail };
			}
		}

		/// <summary>
		/// Gets the status summary.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>The status summary.</returns>
		public virtual DomainStatusSummary GetStatusSummary( IConfigurationRequestContext context )
		{
			var result = new DomainStatusSummary();
			if( !this.IsValid( context.Vault ) )
			{
				result.Status = DomainStatus.Error;
				result.Label = "Error";
			}

			return result;
		}

		/// <summary>
		/// Gets any custom commands for this domain.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>The commands</returns>
		public virtual IEnumerable<CustomDomainCommand> GetCommands( IConfigurationRequestContext context )
		{
			yield break;
		}

		/// <summary>
		/// Checks that the VAF multi server settings are correct.
		/// </summary>
		protected virtual void ReportMultiServerModeInconsistenciesToEventLog()
		{
			if( !ApplicationDefinition.MultiServerCompatible )
			{
				// Warnings only; an application not marked multi-server compatible still starts.
				if( ( this.TaskQueueResolver?.GetQueues().Length ?? 0 ) > 0 )
				{
					SysUtils.ReportToEventLog( "The application uses task queues but is not marked multi-server compatible.", System.Diagnostics.EventLogEntryType.Warning );
				}

				if( this.PermanentVault.GetVaultServerAttachments().Count > 1 )
				{
					SysUtils.ReportToEventLog( "There are multiple server attachments but the application is not marked multi-server compatible.", System.Diagnostics.EventLogEntryType.Warning );
				}
			}
		}

		/// <summary>
		/// Initializes the task manager instance, e.g. using <see cref="TaskQueueResolver"/>
		/// to define queues and processors. This method is virtual primarily for test
		/// purposes.
		/// </summary>
		protected override void InitializeTaskManager()
		{
			this.ReportMultiServerModeInconsistenciesToEventLog();

			// The updater is included only when task management is supported, which is what lets
			// SaveConfiguration find a matching broadcast processor.
			if( TaskManager.IsSupported( this.PermanentVault ) )
				this.TaskQueueResolver?.Include( new ConfigurationUpdater( this ) );

			// Runs after ConfigurationUpdater is included so the base setup sees that processor.
			base.InitializeTaskManager();
		}

		/// <summary>
		/// Handles the configuration changed broadcast, refreshing
		/// the application configuration to match the very latest.
		/// </summary>
		/// <param name="lastUpdated">The time the application was last updated.</param>
		private void UpdateConfigurationFromVault( DateTime lastUpdated )
		{
			try
			{
				lock( this.confLoadLock )
				{
					// Skips the reload when this server loaded or saved configuration at or after
					// the newest broadcast time, e.g. loaded at 10:05 and broadcast sent at 10:04.
					if( lastUpdated > this.configurationLastLoaded )
					{
						var oldConfig = this.Configuration;
						// Reload failures leave Configuration null rather than keeping the
						// previous value.
						this.Configuration = this.LoadConfiguration( this.PermanentVault, false );
						this.configurationLastLoaded = DateTime.UtcNow;

						var valid = this.IsValid( this.PermanentVault );
						this.OnConfigurationUpdated( oldConfig, valid, true );

#pragma warning disable CS0618 // Type or member is obsolete
						// Passes false for updateExternals to the obsolete overload, while the new
						// overload above receives true.
						this.OnConfigurationUpdated( oldConfig, false );
#pragma warning restore CS0618 // Type or member is obsolete
					}
				}
			}
			catch( Exception e )
			{
				// Runs on a background task, so failures are only logged; nothing else observes
				// them.
				SysUtils.ReportErrorMessageToEventLog( "Failed to update configuration from vault.", e );
			}
		}

		/// <summary>
		/// Class used to encapsulate the configuration updater processor within a queue.
		/// </summary>
		private class ConfigurationUpdater
		{
			/// <summary>
			/// The handled broadcast type.
			/// </summary>
			public const string BroadcastType = "core.ConfigurationChanged";

			/// <summary>
			/// The instance to process.
			/// </summary>
			private readonly ConfigurableVaultApplicationBase<TSecureConfiguration> instance;

			/// <summary>
			/// Initializes an instance of the type.
			/// </summary>
			/// <param name="instance">The instance to encapsulate.</param>
			public ConfigurationUpdater( ConfigurableVaultApplicationBase<TSecureConfiguration> instance )
			{
				this.instance = instance;
			}

			/// <summary>
			/// Handles the configuration changed event.
			/// 
			/// Unlike the traditional processors, this is asynchronously handled so
			/// the broadcast handler returns immediately and doesn't count towards
			/// the alotted max broadcast processing time, given reloading the
			/// configuration might take a relatively long time.
			/// 
			/// We optimistically assume it'll work out ok, as the application is still
			/// responsible for the actual validation.
			/// </summary>
			/// <param name="job">The job.</param>
			[BroadcastProcessor( BroadcastType, FilterMode = BroadcastFilterMode.FromOtherServersOnly )]
			public void OnConfigurationChangedBroadcast( IBroadcastProcessingJob<BroadcastDirective> job )
			{
				// Grab the most recent date from all messages in the job. Realistically there
				// is probably just one most of the time.
				var lastUpdated = job.Messages.Max( m => m.Directive.SentAt );

				// Do the rest asynchronously after we've released the current function.
				Task.Run( () => this.instance.UpdateConfigurationFromVault( lastUpdated ) );
				// Assuming everything goes well, this is fine. Configurations are
				// validated after the swap, so it's just a bit optimistic.
			}
		}
	}
}
