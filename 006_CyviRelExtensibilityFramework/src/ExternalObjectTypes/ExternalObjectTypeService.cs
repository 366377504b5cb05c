/*
 * Manages external object type connection configurations, where each instance ties a data source
 * to one vault object type or value list through a list of column mappings. A lock-guarded list of
 * per-instance connection statuses acts as a cache. The constructor and the refresh methods
 * rebuild it, either whole or for one instance, and lookups such as display names, tooltips and
 * object-type-to-instance resolution read from it. A save from the editor runs the base save with
 * change handling suppressed, then reloads and resolves the stored configuration. It may then
 * re-read the source columns through the subclass connection, save a second time, and write the
 * mappings into the vault object type. It answers with JSON client directives. Opening a
 * connection by object type resolves an instance, choosing among duplicates when a server
 * capability allows it, and checks the conflict and changed-column state before calling the
 * abstract OpenConnection overload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MFilesAPI;

using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.GroundLink;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalObjectTypes;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.JsonEditor;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Interfaces.Domain;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
	/// <summary>
	/// TConfig needs a parameterless constructor because the object-type-based OpenConnection
	/// creates a fresh TConfig before the real configuration is loaded over it.
	/// </summary>
	public abstract class ExternalObjectTypeService<TConfig> : MultiInstanceConfigurableService<TConfig>, IExternalObjectTypeService, IRemoteIdentityAware
	where TConfig : ExternalObjectTypeConfiguration, new()
	{
		public abstract IExternalObjectTypeConnection OpenConnection(TConfig config, CancellationToken stopToken);

		protected ExternalObjectTypeConfigurationManager JalmetraConfigurationManager =>
			ConfigurationManager as ExternalObjectTypeConfigurationManager;

		protected override ConfigurableServiceDashboardGenerator<TConfig> CreateDashboardGenerator() =>
			new ExternalObjectTypeDashboardGenerator<TConfig>(this);

		private Dictionary<long, DateTime> configSaveTimes = new Dictionary<long, DateTime>();
		private readonly object concurrencyLock = new object();
		protected List<ExternalObjectTypeConnectionStatus> configuredConnectionStatuses
			= new List<ExternalObjectTypeConnectionStatus>();

		private readonly ConcurrentDictionary<long, string> loggedDuplicateConfigurations
			 = new ConcurrentDictionary<long, string>();

		public ExternalObjectTypeService(IOperationContext operationContext, VaultApplication vaultApplication)
		: base(operationContext, vaultApplication)
		{
			// Builds the whole status list at once, so lookups by instance or object type work
			// before any configuration event has fired.
			RefreshCachedConfigurationInfo(operationContext);
		}

		protected override string ConfigurationEditorNamespace => ConfigurationDomain.DefaultNamespaces.ConnectorDomains;

		protected override ConfigurationDomain.Capabilities ServiceDomainCapabilities =>
			base.ServiceDomainCapabilities | ConfigurationDomain.Capabilities.ConnectorDomain;

		public override ConfigurationDomain.Capabilities GetServiceSubDomainCapabilities() =>
			base.GetServiceSubDomainCapabilities() | ConfigurationDomain.Capabilities.Connection;

		public override string AddConfigurationLabel => "Add Connection";
		public override string RemoveConfigurationLabel => "Remove";
		public override string RemoveConfigurationInstanceLabel => "Remove";

		protected override string AddConfigurationConfirmationMessage => "Are you sure you want to add a new configuration?";
		protected override string RemoveConfigurationConfirmationMessage => "Are you sure that you want to remove the configuration?";
		protected override string RemoveConfigurationConfirmationInstanceMessage => "Are you sure that you want to remove the selected configuration?";

		protected virtual void SchemaMemberModify(bool? realObjectType, string parentType, string name, dynamic member)
		{
			// The && clauses bind tighter than the ||, so the value-list mapping field is hidden
			// for real object types and the object-type mapping field is hidden otherwise,
			// including when realObjectType is null. nameof on the dynamic member gives only the
			// literal member name, so this is a plain string comparison.
			if (name == nameof(member.valueListMappingType) && realObjectType == true ||
				name == nameof(member.objectTypeMappingType) && realObjectType != true)
				member.hidden = true;
		}

		public override string GetSchemaExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
		{
			// A cache miss can happen for an instance created after the last refresh, so the
			// status for this one instance is refreshed and the lookup is tried once more.
			var connectionStatus = FindConnectionStatus(cs => cs.InstanceId == instance);
			var config = connectionStatus?.Configuration as TConfig;

			if (config == null)
			{
				RefreshCachedConfigurationInfo(operationContext, instance);
				connectionStatus = FindConnectionStatus(cs => cs.InstanceId == instance);
				config = connectionStatus?.Configuration as TConfig;
			}

			// Identifies this application, this service and the instance. It is handed to the
			// client through the schema options under "imlApplicationInstance".
			var initialConnection = new {
				id = ApplicationContext.Guid.ToString("D"),
				serviceId = Guid.ToString("D"),
				instanceId = instance
			};

			// The callback captures connectionStatus, so the status's IsFull value is passed as
			// realObjectType to SchemaMemberModify for every member the generator adds.
			var generator = new SchemaGenerator() {
				MemberAddedCallback = (parent, name, member) => SchemaMemberModify(connectionStatus?.IsFull, parent, name, member),
				ConfigurationRequestContext = new ConfigurableServiceConfigurationRequestContext(operationContext, ApplicationContext)
			};

			var schema = generator.GenerateSchema(typeof(TConfig));

			// A fresh dictionary replaces any options the generator set, so only the two entries
			// added below reach the client.
			var options = new Dictionary<string, object>();
			schema.Options = options;
			options["imlApplicationInstance"] = initialConnection;

			// Populate the column type cache for each column mapping.
			Dictionary<string, IEnumerable<int>> cache = new Dictionary<string, IEnumerable<int>>();
			((ExternalObjectTypeConfiguration)config)?.ColumnMapping?.ForEach(cm =>
			{
				// The key is built after the call because GetPropertyDatatypes takes the array by
				// ref and may change it. For a column "Name" the array ["target","Name"] gives the
				// key "target.Name". When config is null, the ?. chain skips the whole loop and
				// the cache stays empty.
				var arguments = new JArray(new object[] { "target", cm.SourceColumnName });
				var propertyDataTypes = this.GetPropertyDatatypes(operationContext, config, ref arguments);
				string cacheString = string.Join(".", arguments);

				cache[cacheString] = propertyDataTypes;
			});

			// Lets the client show the property data types for already mapped columns without a
			// round trip per column.
			options["initialColumnTypes"] = cache;

			return schema.ToJson();
		}

		public Guid? RemoteServiceGuid { get; set; }

		public void GetConfigurationInfo(IOperationContext operationContext, long objectType, out string domainId,
			out string message)
		{
			// This will be the domain ID of the repository connection
			domainId = string.Empty;
			// Both out values start empty, so a caller gets empty strings when the object type is
			// -1 or no cached status matches it.
			message = string.Empty;

			// Check this is an JALMETRA and it is a valid object type id
			var connection = FindConnectionStatus(s => s.ObjectTypeId == objectType);
			// The match comes from the cached status list, not from storage, so a configuration
			// the cache has not seen yet yields nothing.
			if (connection == null || objectType == -1) return;
		
			// Use the domain id found 
			domainId = connection.DomainId;

			// Grab a nice little message for the object type dialog tooltip
			try
			{
				// A failure while building the tooltip text is turned into a formatted message, so
				// the object type dialog still receives text.
				message = GetCustomInfoMessage(connection);
			}
			catch (Exception ex)
			{
				message = string.Format(ErrorStrings.Jalmetra_InfoMessageException, ex.Message);
			}

			// The conflict notice goes on its own line ahead of the normal message.
			if (connection.Configuration?.ObjectTypeConflict ?? false)
				message = $"{ErrorStrings.Jalmetra_ConfigurationConflictInfo}\n{message}";
		}

		public virtual string GetCustomInfoMessage(ConfiguredInstanceData<ExternalObjectTypeConfiguration> connection)
		{
			// Shows "Error" when there is no declaration, otherwise the enabled or disabled text.
			string enableState = connection?.Configuration?.Declaration == null ?
				"Error" :
				connection.Configuration.Declaration.Enabled ?
					ErrorStrings.Jalmetra_InfoMessage_Enabled :
					ErrorStrings.Jalmetra_InfoMessage_Disabled;
			// Counts the mappings with a non-zero mapping type against all mappings. For example,
			// five mappings of which two are non-zero give configured 2 and available 5. A null
			// configuration or mapping list gives 0 for both.
			int configured = connection?.Configuration?.ColumnMapping?.Count(m => m.MappingType != 0) ?? 0;
			int available = connection?.Configuration?.ColumnMapping?.Count() ?? 0;
			return string.Format(ErrorStrings.Jalmetra_InfoMessageBase, enableState, configured, available);
		}

		protected override string GetDisplayName(IOperationContext operationContext, string instanceId, bool acceptsCachedName = true) =>
			configuredConnectionStatuses.FirstOrDefault(s => s.InstanceId == instanceId)?.Name ?? instanceId;

		public override string AddConfigurationExtensionMethodImpl(IOperationContext operationContext, string instanceId,
			Dictionary<string, object> inputs)
		{
			// -1 means that no object type was passed in. Convert.ToInt32 throws on a value that
			// cannot be converted, which stops the add before anything is stored.
			var otId = -1;
			if (inputs.TryGetValue("ot", out object otString))
			{
				otId = Convert.ToInt32(otString);
			}

			// A new instance id is 32 hex digits with no hyphens, the "N" format.
			if (string.IsNullOrEmpty(instanceId))
				instanceId = Guid.NewGuid().ToString("N");

			TConfig config = null;
			bool isRecordedConfiguration = false;
			// With no text input, the stored configuration for the instance is tried first, and
			// isRecordedConfiguration records that it was found. If loading fails, the default
			// configuration text is used instead.
			inputs.TryGetValue("text", out object jsonString);
			if (string.IsNullOrEmpty(jsonString as string))
			{
				try
				{
					config = this.JalmetraConfigurationManager.LoadConfigurationOnly<TConfig>(operationContext, this, instanceId);
					isRecordedConfiguration = true;
				}
				catch (Exception)
				{
					jsonString = this.GetDefaultConfigurationString(operationContext, null);
				}
			}

			if (config == null)
			{
				// Runs when text was supplied or the stored load failed, and parses whatever
				// jsonString holds at this point.
				config = ConfigurationManager.LoadConfigurationFromData<TConfig>(this, (string)jsonString);
			}

			var displayName = ((ExternalObjectTypeConfiguration)config)?.DisplayName;
			if (otId != -1)
			{
				// The admin record decides where the id goes: a real object type fills
				// ObjectTypeData, anything else fills ValueListData. Both are resolved against the
				// transaction vault as ObjType.
				var admin = operationContext.TransactionVault.ObjectTypeOperations.GetObjectTypeAdmin(otId);
				var ot = admin.ObjectType;
				// Set internal ID to the one which user has specified
				if (ot.RealObjectType)
				{
					config.DeclarationData.ObjectTypeData = otId;
					config.DeclarationData.ObjectTypeData.Resolve(operationContext.TransactionVault,
						typeof(ObjType));

				}
				else
				{
					config.DeclarationData.ValueListData = otId;
					config.DeclarationData.ValueListData.Resolve(operationContext.TransactionVault,
						typeof(ObjType));
				}
				// The display name is always taken from the chosen object type and replaces any
				// name from the configuration text.
				displayName = ExternalObjectTypeConfigurationManager.GetNameForTargetConfig(ot);
				config.DeclarationData.DisplayNameData = displayName;
				// Only a configuration that was not found in storage gets its mappings filled from
				// the object type and passes through the subclass upgrade hook, so a recorded
				// configuration keeps its own mappings.
				if (!isRecordedConfiguration)
				{
					JalmetraConfigurationManager.UpdateMappingsFromObjectType(admin, config);
					UpgradeConfigFromObjectType(admin, ref config);
				}
				// Re-serialized so that the text stored below carries the object type, name and
				// mapping changes made above.
				jsonString = ConfigurationManager.SerializeConfiguration(this, config);
			}

			if (string.IsNullOrEmpty(displayName))
				displayName = DefaultGenericDisplayName;

			// Storing comes first, then the id is recorded in configurationIds, and only then does
			// OnConfigurationCreate refresh the cached status for this instance.
			ConfigurationManager.AddConfiguration(operationContext, this, instanceId, (string)jsonString);
			configurationIds.TryAdd(instanceId, displayName);

			OnConfigurationCreate(operationContext, instanceId, config);

			// The client response adds the new subdomain, replaces the service command list and
			// asks for a dashboard refresh.
			var updateResponse = new ConfigurationDomainCommandResponse();
			var subDomain = GetServiceSubDomain(operationContext, instanceId, GetServiceSubDomainCapabilities());
			var domainDirective = new AddDomain() { Domain = subDomain };
			updateResponse.Directives.Add(domainDirective);

			updateResponse.Directives.Add(new UpdateCommands { Commands = GetServiceCommands(operationContext) });

			updateResponse.Directives.Add(new RefreshDashboard());

			return ConfigurationManager.SerializeObject(this, updateResponse);
		}

		/// <summary>
		/// Allows subclasses to update the configuration when the object type is read.
		/// </summary>
		/// <param name="objTypeAdmin"></param>
		/// <param name="config"></param>
		protected virtual void UpgradeConfigFromObjectType(ObjTypeAdmin objTypeAdmin, ref TConfig config)
		{

		}

		protected override void OnConfigurationCreate(IOperationContext operationContext, string instanceId, TConfig configuration)
		{
			// The cached status for the new instance is refreshed, with validation, before the
			// base create handling runs.
			RefreshCachedConfigurationInfo(operationContext, instanceId);
			base.OnConfigurationCreate(operationContext, instanceId, configuration);
		}

		protected override void OnConfigurationChange(IOperationContext operationContext, string instanceId, TConfig configuration)
		{
			// SaveConfigurationExtensionMethodImpl sets this flag around its first base save, so
			// that intermediate change neither refreshes the cache nor reaches the base change
			// handling.
			if (disableOnConfigurationChange)
				return;
			RefreshCachedConfigurationInfo(operationContext, instanceId);
			base.OnConfigurationChange(operationContext, instanceId, configuration);
		}

		protected override void OnConfigurationRemove(IOperationContext operationContext, string instanceId)
		{
			// Uses the list itself as the lock, the same object every other reader and writer of
			// the status list locks on.
			lock (configuredConnectionStatuses)
			{
				configuredConnectionStatuses.RemoveAll(s => s.InstanceId == instanceId);
			}
			base.OnConfigurationRemove(operationContext, instanceId);
		}

		public override string RemoveConfigurationExtensionMethodImpl(IOperationContext operationContext,
			string instanceId, Dictionary<string, object> inputs)
		{
			// Only instances in the cached status list can be removed; any other id raises
			// ArgumentException.
			var status = FindConnectionStatus(cs => cs.InstanceId == instanceId);
			if (status == null)
				throw new ArgumentException("Configuration instance '" + instanceId + "' does not exist.");

			ObjTypeAdmin objTypeAdmin = null;
			try
			{
				// If the admin lookup fails, objTypeAdmin stays null, and IsServiceUsedBy treats
				// null as not in use, so the removal goes ahead.
				objTypeAdmin = operationContext.TransactionVault.ObjectTypeOperations.GetObjectTypeAdmin(status.ObjectTypeId);
			}
			catch (Exception) { }
			// Only a definite true blocks removal. A null result, from a server below the build
			// check, lets it proceed.
			bool? usedBy = this.IsServiceUsedBy(objTypeAdmin);
			if (usedBy == true)
				throw new Exception(CyviRel.Extensibility.Framework.ErrorStrings.Jalmetra_CannotRemoveServiceInUse);

			return base.RemoveConfigurationExtensionMethodImpl(operationContext, instanceId, inputs);
		}

		protected bool? IsServiceUsedBy(ObjTypeAdmin ot)
		{
			// Null admin data or a non-external object type counts as not used by this service.
			if (ot?.ObjectType?.External != true)
				return false;

			// Below this server build the check cannot be made, and null signals that the answer
			// is unknown.
			if (ApplicationContext.PermanentVault.GetServerVersionOfVault().Build < 9843)
				return null;

			// RemoteServiceGuid, when set, replaces this service's own Guid as the identity to
			// match.
			var remoteGuid = RemoteServiceGuid ?? Guid;
			// Only the first part of the object type's connection string is compared. If it does
			// not parse as a Guid, the answer is false.
			ConnectionStringHelper.Split(ot.ConnectionString, out var remoteString, out var _);
			if (Guid.TryParse(remoteString, out Guid remoteId))
			{
				return remoteId == remoteGuid;
			}

			return false;
		}

		public override List<IConfigurationDomainCommand> GetServiceCommands(IOperationContext operationContext)
		{
			List<IConfigurationDomainCommand> serviceCommands = base.GetServiceCommands(operationContext);
			// Removes every command with the ID "AddConfiguration" from the service-level list the
			// base class builds.
			serviceCommands.RemoveAll(c => c.ID == "AddConfiguration"); // Remove AddConfiguration
			return serviceCommands;
		}

		public override List<IConfigurationDomainCommand> GetServiceSubDomainCommands(string instance)
		{
			return base.GetServiceSubDomainCommands(instance);
		}

		protected TConfig ConfigFromInput(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
		{
			// The indexer throws when "text" is absent. Empty text or the marker
			// "latest-configuration" loads the stored configuration, and any other text is parsed
			// as the configuration itself.
			string desiredConfigText = inputs["text"] as string;
			var config = default(TConfig);
			if (!String.IsNullOrEmpty(desiredConfigText) && desiredConfigText != "latest-configuration")
			{
				config = ConfigurationManager.LoadConfigurationFromData<TConfig>(this, desiredConfigText);
			}
			else
			{
				config = ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, instance);
			}
			// Validation and resolution run in both cases, so callers receive a resolved
			// configuration.
			ConfigurationManager.ValidateAndResolveConfiguration(this, instance, config);

			return config;
		}

		private List<ColumnDefinition> CheckGetAvailableColumns(TConfig config)
		{
			// Opens a short-lived source connection, disposed by the using block.
			// CompletedDataRetrieval runs even when reading the columns throws. A null or empty
			// column list is turned into an exception, so callers never receive an empty list.
			List<ColumnDefinition> columns = null;
			using (var connection = this.OpenConnection(config, VaultApplication.StopToken))
			{
				connection.PrepareForDataRetrieval();
				try
				{
					columns = connection.GetAvailableColumns();
				}
				finally
				{
					connection.CompletedDataRetrieval();
				}
			}
			if (columns?.Count > 0)
				return columns;
			else
				throw new Exception(ErrorStrings.Jalmetra_NoColumnsReceived);
		}

		/// <summary>
		/// Gets the available columns from source and updates the list of available columns in the configuration.
		/// Perserves mapped columns which still exist in source.
		/// </summary>
		/// <param name="config">Configuration which will be updated</param>
		/// <exception cref="Exception">Thrown when connection to source fails</exception>
		/// <returns>True if columns are changed</returns>
		protected virtual bool UpdateColumnMapping(ref TConfig config)
		{
			// Rebuilds the mapping list in source column order. An existing mapping with the same
			// source name is kept as the same object, with its ordinal and type updated. A new
			// column gets a fresh mapping, and a mapping whose column is gone is dropped. Example:
			// stored A,B and source B,C give B (kept) and C (new), so the config changes and the
			// method returns true.
			var availableColumns = CheckGetAvailableColumns(config);
			// New mappings are built as object type mappings only when the declared object type
			// data is resolved.
			var targetType = config.DeclarationData.ObjectTypeData?.IsResolved ?? false;

			var haveChanges = false;
			var list = new List<ColumnMappingData>();
			foreach (var column in availableColumns)
			{
				var columnDefinition = config.ColumnMapping?.FirstOrDefault(cm => cm.SourceColumnName == column.Name);
				if (columnDefinition != null)
				{
					if (columnDefinition.Ordinal != column.Ordinal || columnDefinition.SourceType != (int)column.Type)
					{
						haveChanges = true;
						columnDefinition.Ordinal = column.Ordinal;
						columnDefinition.SourceType = (int)column.Type;
					}
					list.Add(columnDefinition);
				}
				else
				{
					list.Add(new ColumnMappingData(targetType)
					{
						SourceColumnName = column.Name,
						SourceType = (int)column.Type,
						Ordinal = column.Ordinal
					});
				}
			}

			// Updated ordinals or types, a missing list, or any difference in membership or order
			// replace the list. Otherwise the configuration is left untouched and false is
			// returned.
			if (haveChanges || config.ColumnMapping == null || !list.SequenceEqual(config.ColumnMapping))
			{
				config.ColumnMapping = list;
				return true;
			}
			else
			{
				return false;
			}
		}

		public override string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instance, string method, Dictionary<string, object> inputs)
		{
			// Default responses
			switch (method)
			{
				// Returns the text "true" only when the stored configuration passes
				// LoadAndValidateConfiguration's out check and carries no object type conflict
				// flag.
				case "GetValidationSuccess":
					{
						// Check the stored configuration as the job of validation is alerts when it's possible to go past Next page and any open and resolve actions are complete
						bool configCheckFailed = false;
						// Validates the stored configuration, not the one being edited.
						TConfig storedConfig = LoadAndValidateConfiguration(operationContext, instance, out configCheckFailed);
						var columnMappingsHaveStoredConflict = storedConfig.ObjectTypeConflict;
						var validationSuccess = !configCheckFailed && !columnMappingsHaveStoredConflict;
						return validationSuccess ? "true" : "false";
					}
				case "GetPropertyDatatypes":
				{
					// Uses the cached configuration, which may be null. GetPropertyDatatypes then
					// returns an empty list, serialized as "[]".
					var connection = FindConnectionStatus(cs => cs.InstanceId == instance)?.Configuration as TConfig;
					var args = inputs["args"] as JArray;
					return JsonConvert.SerializeObject(GetPropertyDatatypes(operationContext, connection, ref args));
				}
			}

			// Call base method
			return base.ExecuteCustomExtensionMethod(operationContext, instance, method, inputs);
		}

		protected virtual IEnumerable<int> GetPropertyDatatypes(IOperationContext operationContext, TConfig config, ref JArray arguments)
		{
			// Only an argument array shaped like ["target", columnName, ...] is answered. Any
			// other shape, an unknown column or a missing configuration gives an empty list.
			if (arguments.Count > 1 && (string)arguments[0] == "target")
			{
				string columnName = (string)arguments[1];
				return config?.ColumnMapping?.FirstOrDefault(cm => cm.SourceColumnName == columnName)?.TargetPropertyDatatypes ?? new List<int>();
			}
			return new List<int>();
		}


		private bool disableOnConfigurationChange = false;

		/// <summary>
		/// Service side handling of saving configuration from UI.
		/// </summary>
		/// <param name="operationContext"></param>
		/// <param name="instanceId"></param>
		/// <param name="inputs"></param>
		/// <returns></returns>
		sealed public override string SaveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instanceId, Dictionary<string, object> inputs)
		{
			// The whole save runs under concurrencyLock, so saves on one service instance never
			// overlap, including the vault writes.
			lock (concurrencyLock)
			{
				// The permission check runs before anything is written, so a denied user changes
				// nothing.
				SavePermissionCheck(operationContext);

				string result = null;

				System.Exception error = null;
				bool columnUpdateRequired = false;

				string serialized = null;

				// Makes sure the cache knows an instance that may have been created elsewhere.
				if ( !configurationIds.ContainsKey(instanceId) )
					this.RefreshCachedConfigurationInfo(operationContext, instanceId);
				
				// NOTE: Intentionally suppress the change checkout behavior because we want to save without the connector being configured.
				try
				{
					// The finally block clears the flag even when the base save throws, so later
					// change events are handled again.
					disableOnConfigurationChange = true;
					result = base.SaveConfigurationExtensionMethodImpl(operationContext, instanceId, inputs);
				}
				finally
				{
					disableOnConfigurationChange = false;
				}

				// Reloads what the first save stored and resolves it. Unverified property columns
				// can only be found after resolution.
				var updatedConfig = JalmetraConfigurationManager.LoadConfigurationOnly<TConfig>(operationContext, this, instanceId);
				ConfigurationManager.ValidateAndResolveConfiguration(this, instanceId, updatedConfig);
				List<string> unverifiedTargetPropertyColumns = GetUnverifiedTargetPropertyColumns(updatedConfig);

				// Because && short-circuits, UpdateColumnMapping, which opens a source connection,
				// runs only when every property mapping is verified. A connection or column
				// failure is kept in error and reported in the response instead of being thrown.
				try
				{
					// validate() has to resolve everything before getAvailableColumns() is called.
					// Collect unverified columns in the save response so the user learns about them.
					columnUpdateRequired = unverifiedTargetPropertyColumns.Count == 0 && UpdateColumnMapping(ref updatedConfig);
				}
				catch (System.Exception ex)
				{
					error = ex;
				}

				// When the columns changed, the display name is refreshed from the object type and
				// the conflict flag is cleared. The result is then written into inputs["text"] so
				// that the second base save stores it.
				if (columnUpdateRequired)
				{
					// When prompting a reload, remove object type mismatch flag
					if (updatedConfig.Declaration.ObjectTypeId != null)
					{
						var admin = operationContext.TransactionVault.ObjectTypeOperations.GetObjectType(updatedConfig.Declaration.ObjectTypeId.Value);
						updatedConfig.DeclarationData.DisplayNameData = ExternalObjectTypeConfigurationManager.GetNameForTargetConfig(admin);
					}
					updatedConfig.ObjectTypeConflictData = false;
					serialized = ConfigurationManager.SerializeConfiguration(this, updatedConfig);
					inputs["text"] = serialized;
				}

				// Only an ApplicationException from the second save becomes a warning with an
				// empty directive list, so the callback still returns. Any other exception leaves
				// the method.
				System.Exception warning = null;
				try
				{
					if (columnUpdateRequired)
						result = base.SaveConfigurationExtensionMethodImpl(operationContext, instanceId, inputs);
				}
				catch (ApplicationException ex)
				{
					warning = ex;

					// Create empty response to avoid failing the actual callback
					ConfigurationDomainCommandResponse updateResponse = new ConfigurationDomainCommandResponse();
					updateResponse.Directives = new List<IClientDirective>();

					result = ConfigurationManager.SerializeObject(this, updateResponse);
				}

				// When no second save ran, the change handling that was suppressed during the
				// first save runs now with the reloaded configuration.
				if (!columnUpdateRequired)
					OnConfigurationChange(operationContext, instanceId, updatedConfig);

				// The base result is parsed as JSON, and its "directives" array is then changed in
				// place before being serialized again below.
				var directive = JObject.Parse(result);
				var directives = directive.GetValue("directives") as JArray;
				// A source error takes precedence over a save warning, so at most one of them is
				// shown. Each message appends the inner exception's message on a new line.
				if (error != null)
				{
					string errorMessage = ErrorStrings.Jalmetra_FailedToAccessSource + "\n" + error.Message;
					if (error.InnerException != null)
						errorMessage += "\n" + error.InnerException.Message;

					directives.Add(JObject.FromObject(new ShowMessage()
					{
						Message = errorMessage
					}));
				}
				else if (warning != null)
				{
					string warningMessage = warning.Message;
					if (warning.InnerException != null)
						warningMessage += "\n" + warning.InnerException.Message;

					directives.Add(JObject.FromObject(new ShowMessage()
					{
						Message = warningMessage
					}));
				}

				AddUnverifiedTargetPropertiesMessage(directives, unverifiedTargetPropertyColumns);

				if (columnUpdateRequired)
				{
					base.GetConfigurationExtensionMethodImpl(operationContext, instanceId, null, false); // Need to run the getter to create title
					// Sends the updated configuration back with passwords erased. IsDirty is true
					// when the second save failed, so the client keeps treating the edit as
					// unsaved.
					directives.Add(JObject.FromObject(new LoadConfiguration()
					{
						Configuration = EraseConfigurationPasswords(operationContext, serialized),
						IsDirty = warning != null
					}));
					directives.Add(JObject.FromObject(new ShowMessage()
					{
						Message = ErrorStrings.Jalmetra_MappingsUpdated
					}));
				}

				// The configuration is written to the object type only when an object type is
				// declared, the second save raised no warning, and all property targets are
				// verified. It is then written when the source was reachable or when the
				// configuration is disabled.
				if (updatedConfig.Declaration.ObjectTypeId != null &&
					warning == null &&
					unverifiedTargetPropertyColumns.Count == 0) // Don't write the config if the column definitions are not complete
				{
					if (error == null || !updatedConfig.Enabled)
					{
						// Recording the save time lets OpenConnection tolerate a stale conflict
						// flag for this object type for up to 120 seconds after the write.
						lock (configSaveTimes) { configSaveTimes[updatedConfig.Declaration.ObjectTypeId.Value] = DateTime.Now; }
						SaveConfigToObjectType(operationContext, updatedConfig);
					}
				}
				// The cached status is refreshed with validation, so the summary below reflects
				// this save.
				RefreshCachedConfigurationInfo(operationContext, instanceId);

				// Only the first UpdateStatusSummary directive from the base result is removed. It
				// is replaced by one computed from the updated configuration.
				var directiveToRemove = directives.FirstOrDefault(d => d.Value<string>("type") == "UpdateStatusSummary");
				if (directiveToRemove != null)
					directives.Remove(directiveToRemove);

				var serviceStatus = this.GetConfiguredInstanceData(operationContext, instanceId, updatedConfig).DomainStatusSummary;
				directives.Add(JToken.FromObject(new UpdateStatusSummary
				{
					StatusSummary = serviceStatus
				}));



				// Written without indentation.
				result = directive.ToString(Newtonsoft.Json.Formatting.None, new JsonConverter[0]);
				return result;
			}

		}

		private List<string> GetUnverifiedTargetPropertyColumns(TConfig configuration)
		{
			// Kill switch: when set, the save behaves exactly like the
			// pre-mitigation release: no unverified-column warning, column mapping
			// update and write-back proceed as before.
			if (FailedResolutionKillSwitch.LegacyBehaviorRequested(() => ApplicationContext))
				return new List<string>();

			// Passing a null mapping list is allowed and gives an empty list.
			return FindUnverifiedTargetPropertyColumns(configuration.ColumnMapping);
		}

		internal static List<string> FindUnverifiedTargetPropertyColumns(IEnumerable<ColumnMappingData> mappings)
			// Property mappings whose display name wasn't resolved on save must not
			// be silently corrected by UpdateColumnMapping(); the save has to leave them unmodified.
			=> (mappings ?? Enumerable.Empty<ColumnMappingData>())
				.Where(m => m != null
					&& m.MappingType == ColumnMappingType.Property
					&& m.TargetProperty != null
					&& !m.TargetProperty.IsEmpty
					&& !m.TargetProperty.IsResolved)
				.Select(m => m.SourceColumnName)
				.ToList();

		private static void AddUnverifiedTargetPropertiesMessage(JArray directivesArray, List<string> unverifiedColumns)
		{
			// With nothing unverified, no message is added. Otherwise, one message lists all the
			// unverified source column names, separated by commas.
			if (unverifiedColumns.Count == 0) return;
			directivesArray.Add(JObject.FromObject(new ShowMessage()
			{
				Message = string.Format(ErrorStrings.Jalmetra_TargetPropertiesNotVerified, string.Join(", ", unverifiedColumns))
			}));
		}

		private void SavePermissionCheck(IOperationContext operationContext)
		{
			// The check applies only when the setup level is single-user or named-user. The
			// current user id 0 and the three listed negative ids skip it. Every other account
			// must hold the system administrator server role, or AccessDeniedException is thrown.
			if (this.SetupUserLevel == UserLevel.SingleUser ||
				this.SetupUserLevel == UserLevel.NamedUser)
			{
				// Don't allow a user without admin rights to change the configuration
				var TransactionAccount = operationContext.TransactionVault.CurrentLoggedInUserID;
				if (TransactionAccount != 0 &&
					TransactionAccount != -102 &&
					TransactionAccount != -104 &&
					TransactionAccount != -105)
				{
					LoginAccount login = operationContext.TransactionVault.UserOperations.GetLoginAccountOfUser(TransactionAccount);
					if (!login.ServerRoles.HasFlag(MFLoginServerRole.MFLoginServerRoleSystemAdministrator))
					{
						throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.AccessDeniedException(
							CyviRel.Extensibility.ErrorStrings.AccessDeniedSystemAdminNeeded);
					}
				}
			}
		}


		/// <summary>
		/// Custom validation by this plugin
		/// </summary>
		/// <param name="operationContext"></param>
		/// <param name="instance"></param>
		/// <param name="newConfiguration"></param>
		/// <returns></returns>
		public override IEnumerable<ValidationFinding> RunCustomValidation(IOperationContext operationContext, string instance, TConfig newConfiguration)
		{
			// Findings are produced lazily as the caller enumerates, so the vault lookups below
			// happen during enumeration. Problems in a disabled configuration are reported as
			// warnings rather than errors.
			PropertyDef ownerPropertyToUse = null;

			var failureType = newConfiguration.Enabled ?
				ValidationFindingType.Error : ValidationFindingType.Warning;

			// Base class findings come first.
			foreach (var mm in base.RunCustomValidation(operationContext, instance, newConfiguration))
				yield return mm;

			// Get original config to resolve original OT.
			var oldconfig = ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, instance);
			// The stored configuration is reloaded so that a target object type, once set, cannot
			// be changed. That finding is always an Error, whatever the enabled state.
			oldconfig.DeclarationData?.ObjectTypeData?.Resolve(operationContext.TransactionVault, typeof(MFilesAPI.ObjType));

			// Check we have an object type
			if (oldconfig.Declaration?.ObjectTypeId != null && oldconfig.Declaration?.ObjectTypeId != newConfiguration.Declaration.ObjectTypeId)
			{
				yield return NewConfigFinding(ValidationFindingType.Error, ErrorStrings.Jalmetra_CannotBeChanged, "Target Object Type");
			}
			else if (newConfiguration.Declaration.ObjectTypeId == null)
			{
				yield return NewConfigFinding(ValidationFindingType.Error, ErrorStrings.Jalmetra_OTMustBeDefined, "Target Object Type");
			}

			// Get the object type, for which we will do all of our validation
			ObjType otype = null;
			if (newConfiguration.Declaration.ObjectTypeId != null)
			{
				// Everything below that depends on the object type is skipped when none is
				// declared, which leaves otype null.
				var otAdmin = operationContext.TransactionVault.ObjectTypeOperations.GetObjectTypeAdmin((int)newConfiguration.Declaration.ObjectTypeId);
				otype = otAdmin.ObjectType;

				// Check we have an external ot
				if (!otype.External)
				{
					yield return NewConfigFinding(failureType, string.Format(ErrorStrings.Jalmetra_NotExternalObjectType, otype.NameSingular), "Target Object Type");
				}
				else
				{
					// Is this service actually used by the selected object type?
					bool? usedBy = this.IsServiceUsedBy(otAdmin);
					// A null answer, meaning unknown on older servers, is not reported. Only a
					// definite false is.
					if (usedBy == false)
						yield return NewConfigFinding(failureType, string.Format(ErrorStrings.Jalmetra_ObjectTypeNotUsingThisService, otype.NameSingular), "Target Object Type");
				}

				// Check that we don't already have a config (object types can be undeleted, so let's be safe)
				if (FindConnectionStatus(state => state.ObjectTypeId == (int)newConfiguration.Declaration.ObjectTypeId &&
					state.Enabled == true && state.InstanceId != instance) != null)
				{
					// Compares against the cached statuses. Another enabled instance with the same
					// object type and a different instance id counts as a duplicate, while
					// disabled ones do not.
					yield return new ValidationFinding(failureType, "Target Object Type", string.Format(ErrorStrings.Jalmetra_MultipleConfigsForObjectType, otype.ID));
				}

				if (otype.HasOwnerType)
				{
					// The expected owner property definition is the owner object type's
					// OwnerPropertyDef. Property mappings are checked against it below.
					ownerPropertyToUse = operationContext.TransactionVault.PropertyDefOperations.GetPropertyDef(operationContext.TransactionVault.ObjectTypeOperations.GetObjectType(otype.OwnerType).OwnerPropertyDef);
				}
			}

			// Next we need to validate the column mappings
			if (newConfiguration.ColumnMapping == null || newConfiguration.ColumnMapping.Count == 0)
			{
				// No column mappings are defined yet
				yield return NewColMapFinding(ValidationFindingType.Warning, ErrorStrings.Jalmetra_CMMustBeDefined, "Column Mappings");
			}
			else
			{
				// Null entries are reported once. The checks below use ?. or null tests so that
				// they skip such entries.
				if (newConfiguration.ColumnMapping.Any(map => map == null))
				{
					yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_NullEntryInArray, "");
				}

				// Value list rules (RealObjectType false): exactly one NameOrTitle mapping is
				// required, and Property mappings are not allowed. Example: two NameOrTitle
				// mappings give a finding. With no declared object type, neither the value list
				// branch nor the real object type branch runs.
				if (otype?.RealObjectType == false)
				{
					// Must have a name or title mapping
					if (newConfiguration.ColumnMapping.Count(m => m?.MappingType == ColumnMappingType.NameOrTitle) != 1)
					{
						yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_OneMustBeNameOrTitle, "Name or Title");
					}

					// Property mapping is not allowed
					var namesOfPropsNotAllowed = newConfiguration.ColumnMapping.Where(map => map?.MappingType == ColumnMappingType.Property).Select(map => map.SourceColumnName);
					if (namesOfPropsNotAllowed.Any())
					{
						yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_MappingTypeNotSupported, namesOfPropsNotAllowed);
					}

					// Parent mapping is not allowed
					if (otype?.HasOwnerType == true)
					{
						// A value list with an owner type rejects Parent mappings and allows at
						// most one Owner mapping.
						namesOfPropsNotAllowed = newConfiguration.ColumnMapping.Where(map => map?.MappingType == ColumnMappingType.Parent).Select(map => map.SourceColumnName);
						if (namesOfPropsNotAllowed.Any())
						{
							yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_ParentNotSupported, namesOfPropsNotAllowed);
						}

						// Owner mapping is 1/0/*
						var usersMapped = newConfiguration.ColumnMapping.Where(map => map?.MappingType == ColumnMappingType.Owner).Select(map => map.SourceColumnName);
						if (usersMapped.Count() > 1)
						{
							yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_TooManySame, usersMapped);
						}
					}
					else if (otype?.HasOwnerType == false)
					{
						// A value list without an owner type rejects Owner mappings and allows at
						// most one Parent mapping.
						namesOfPropsNotAllowed = newConfiguration.ColumnMapping.Where(map => map?.MappingType == ColumnMappingType.Owner).Select(map => map.SourceColumnName);
						if (namesOfPropsNotAllowed.Any())
						{
							yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_OwnerNotSupported, namesOfPropsNotAllowed);
						}

						// Parent mapping is 1/0/*
						var objectIdsMapped = newConfiguration.ColumnMapping.Where(map => map?.MappingType == ColumnMappingType.Parent).Select(map => map.SourceColumnName);
						if (objectIdsMapped.Count() > 1)
						{
							yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_TooManySame, objectIdsMapped);
						}
					}
				}
				else if (otype?.RealObjectType == true)
				{
					// Name or title mapping is present
					var nameTitlesMapped = newConfiguration.ColumnMapping.Where(map => map?.MappingType == ColumnMappingType.NameOrTitle).Select(map => map.SourceColumnName);
					// Real object types reject NameOrTitle, Parent and Owner mappings, each
					// reported with its own list of source columns.
					if (nameTitlesMapped.Any())
					{
						yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_MappingTypeNotSupported, nameTitlesMapped);
					}

					// Parent mapping is present
					var parentsMapped = newConfiguration.ColumnMapping.Where(map => map?.MappingType == ColumnMappingType.Parent).Select(map => map.SourceColumnName);
					if (parentsMapped.Any())
					{
						yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_MappingTypeNotSupported, parentsMapped);
					}

					// Owner mapping is present
					var ownersMapped = newConfiguration.ColumnMapping.Where(map => map?.MappingType == ColumnMappingType.Owner).Select(map => map.SourceColumnName);
					if (ownersMapped.Any())
					{
						yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_MappingTypeNotSupported, ownersMapped);
					}
				}

				// Having an object type that doesn't allow adding with no inserts, or a readonly object type with inserts

				var insertEnabled = newConfiguration.ColumnMapping.Any(map => map != null && map.Insert && (
					map.MappingType == ColumnMappingType.Property ||
					map.MappingType == ColumnMappingType.NameOrTitle ||
					map.MappingType == ColumnMappingType.Parent ||
					map.MappingType == ColumnMappingType.Owner
				));

				// Inserting counts only when at least one Property, NameOrTitle, Parent or Owner
				// mapping has Insert set. An object type that allows adding needs such a mapping,
				// and one that does not allow adding must have none.
				if (otype?.AllowAdding == true && !insertEnabled)
				{
					yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_NoColumnsForInsert, "");
				}
				else if (otype?.AllowAdding == false && insertEnabled)
				{
					yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_ColumnsForInsertNotNeeded, "");
				}


				// Must have an object ID 1/0
				if (newConfiguration.ColumnMapping.Count(m => m?.MappingType == ColumnMappingType.ObjectId) != 1)
				{
					// Exactly one ObjectId mapping is required, so both none and two or more
					// produce a finding.
					yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_OneMustBeObjectId, "Object ID");

				}

				// Check individual column mappings for issues, and get defs for specified columns
				bool usingCorrectOwner = false;
				foreach (var map in newConfiguration.ColumnMapping)
				{
					if (map?.MappingType == ColumnMappingType.Property)
					{
						// A property mapping without a resolved target is reported, and the other
						// checks for that mapping are skipped through continue.
						if (map.TargetPropertyDefId == null || map.TargetPropertyDefId == -1)
						{
							yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_TargetPropertyUnresolved, map.SourceColumnName);
							continue;
						}

						// Make sure there are no duplicates for property mappings
						if (newConfiguration.ColumnMapping.Where(map2 => map2 != null &&
							map2.MappingType == ColumnMappingType.Property &&
							map2.TargetPropertyDefId == map.TargetPropertyDefId).Select(map2 => map2.SourceColumnName).Count() > 1)
						{
							// The finding is produced once for each member of a duplicate group,
							// so two columns mapped to the same property yield two identical
							// findings.
							yield return NewColMapFinding(failureType, ErrorStrings.Jalmetra_TooManyToSameProperty,
								newConfiguration.ColumnMapping.Where(map2 => (map2 != null) && map2.MappingType == ColumnMappingType.Property &&
									map2.TargetPropertyDefId == map.TargetPropertyDefId).Select(map2 => map2.SourceColumnName));
						}

						

						// Looking up the property definition can throw for an id that does not
						// exist, which ends the enumeration.
						var pdef = operationContext.TransactionVault.PropertyDefOperations.GetPropertyDef((int)map.TargetPropertyDefId);
						// On a real object type, an owner property must point to the object type's
						// owner type. A match sets usingCorrectOwner, which is checked after the
						// loop.
						if (otype?.RealObjectType == true && pdef.ThisIsOwnerPD)
						{
							if (pdef.ValueList != otype.OwnerType)
								yield return NewColMapFinding(failureType, string.Format(ErrorStrings.Jalmetra_CannotUseProperty, pdef.Name), map.SourceColumnName);
							else
								usingCorrectOwner = true;
						}

						// Mapping to any of these three property definition ids is rejected.
						if ((map.TargetPropertyDefId == 33) ||
							(map.TargetPropertyDefId == 29) ||
							(map.TargetPropertyDefId == 106))
						{
							yield return NewColMapFinding(failureType, string.Format(ErrorStrings.Jalmetra_CannotUseProperty, pdef.Name, map.TargetPropertyDefId), map.SourceColumnName);
						}
					}
				}

				// A real object type with an owner type needs at least one property mapping to the
				// correct owner property.
				if (otype?.RealObjectType == true && ownerPropertyToUse != null && !usingCorrectOwner)
				{
					yield return NewColMapFinding(failureType, string.Format(ErrorStrings.Jalmetra_OneMustBeOwner, ownerPropertyToUse.Name), "");
				}
			}

			// Check our checkbox for a failed resolve from load
			if (newConfiguration.ObjectTypeConflict)
			{
				// The conflict flag always gives a warning, even for an enabled configuration.
				yield return NewConfigFinding(ValidationFindingType.Warning, ErrorStrings.Jalmetra_ResaveNeeded);
			}
		}

		protected virtual ExternalObjectTypeConnectionStatus GetConnectionStatus(IOperationContext operationContext,
			string instanceId, bool validateConfiguration = true)
		{
			// A configuration that fails to load still gets a status, with a null configuration,
			// no findings, object type -1 and the instance id as its name.
			string domainId = GetDomainId(instanceId);
			TConfig config;
			try
			{
				config = ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, instanceId);
			}
			catch
			{
				config = null;
			}

			List<ValidationFinding> findings = new List<ValidationFinding>();
			int objectTypeId = -1;
			bool? isRealObjectType = null;
			string name = instanceId;
			if (config != null)
			{
				// The full cache rebuild passes false to skip validation. Per-instance refreshes
				// pass true.
				if (validateConfiguration)
					findings = ValidateConfiguration(operationContext, instanceId, config);
				objectTypeId = config.Declaration.ObjectTypeId ?? -1;
				if (objectTypeId > -1)
				{
					// The status name comes from the target object type, not from the
					// configuration's display name.
					ObjType test = operationContext.TransactionVault.ObjectTypeOperations.GetObjectType(objectTypeId);
					isRealObjectType = test.RealObjectType;
					name = ExternalObjectTypeConfigurationManager.GetNameForTargetConfig(test);
				}
			}
			return new ExternalObjectTypeConnectionStatus(instanceId, domainId, name, config, findings, objectTypeId, isRealObjectType);
		}

		// Don't allow a user without admin rights to change the configuration
		public virtual UserLevel SetupUserLevel => UserLevel.NamedUser;

		

		#region &&& IExternalObjectTypeService Members

		public IEnumerable<string> GetConnectionIds(IOperationContext operationContext, bool refresh)
		{
			// Calls the base refresh directly, so the connection status list kept here is not
			// rebuilt by this call.
			if (refresh)
				base.RefreshCachedConfigurationInfo(operationContext);
			return GetConfigurationInstanceIds(operationContext, refresh: false);
		}

		public IEnumerable<int> GetConfiguredObjectTypeIds()
		{
			lock (configuredConnectionStatuses)
			{
				// Returns distinct object type ids without -1, copied to a list while the lock is
				// held.
				return configuredConnectionStatuses.Select(s => s.ObjectTypeId).Distinct().Where(id => id != -1).ToList();
			}
		}

		#endregion

		protected ExternalObjectTypeConnectionStatus FindConnectionStatus(Predicate<ExternalObjectTypeConnectionStatus> predicate)
		{
			lock (configuredConnectionStatuses)
			{
				// List.Find returns the first match in cache order. Callers that must handle
				// duplicates use GetOrderedConfigurationCandidates instead.
				return configuredConnectionStatuses.Find(predicate);
			}
		}

		protected override void RefreshCachedConfigurationInfo(IOperationContext operationContext)
		{
			// Rebuilds the whole status list without validation. The lock is held for the whole
			// rebuild, including the vault calls, so readers wait until it is complete.
			base.RefreshCachedConfigurationInfo(operationContext);

			lock (configuredConnectionStatuses)
			{
				configuredConnectionStatuses.Clear();
				foreach (var instanceId in GetConfigurationInstanceIds(operationContext, refresh: false))
				{
					var status = GetConnectionStatus(operationContext, instanceId, false);
					configuredConnectionStatuses.Add(status);
				}
			}
		}

		protected void RefreshCachedConfigurationInfo(IOperationContext operationContext, string instance)
		{
			// The base refresh runs in full even for one instance. A removed instance returns
			// early, and its stale status stays until a full rebuild.
			base.RefreshCachedConfigurationInfo(operationContext);

			if (!GetConfigurationInstanceIds(operationContext, refresh: false).Contains(instance))
			{
				// Configuration was removed, the connection state is cleared when dashboard is refreshed
				return;
			}

			// Validation runs outside the lock. Only the replace or append of the entry is locked.
			var state = GetConnectionStatus(operationContext, instance, true);
			lock (configuredConnectionStatuses)
			{
				int index = configuredConnectionStatuses.FindIndex(cs => cs.InstanceId == instance);
				if (index != -1)
				{
					configuredConnectionStatuses[index] = state;
				}
				else
				{
					configuredConnectionStatuses.Add(state);
				}
			}
		}

		public override string OnSaveConfigurationExecutedExtensionMethodImpl(IOperationContext operationContext,
			string instanceId, Dictionary<string, object> inputs)
		{
			// An instance not yet in configurationIds triggers a refresh. If that finds it, a
			// warning entry is written to the Windows event log recording the successful refresh.
			if (!configurationIds.ContainsKey(instanceId))
			{
				// Cache may be stale, refresh it now (however this operation is slow).
				// The cache is easily updated when the service is instantiated (vaultapp restart),
				// but if the service is instantiated when the vault connection still undergoes authentication...
				RefreshCachedConfigurationInfo(operationContext, instanceId);
				// If cache still doesn't contain the configuration, it means the configuration
				// has been saved to another Vault.
				if (configurationIds.ContainsKey(instanceId))
				{
					// Write Windows warning (still not enought info to log the repository name)
					EventLog.WriteEntry("M-Files", "External Object Type configuration instance info was refreshed successfully." + "\n" +
						string.Format("( Service: \"{0}\" ({1}), Instance: \"{2}\" )", Name, Guid, instanceId),
						EventLogEntryType.Warning);
				}
			}
			return base.OnSaveConfigurationExecutedExtensionMethodImpl(operationContext, instanceId, inputs);
		}

		public virtual string GetInitialPageToOpen()
		{
			return "configuration";
		}


		public IExternalObjectTypeConnection OpenConnection(IOperationContext operationContext, Int64 objectTypeId, string connectionString, bool placeholderOnly = false)
		{
			// Get configuration from settings
			var config = new TConfig();
			// The connection string is split on the "Config" and "OT" keys. Part 0 holds the
			// configuration instance id and part 1 the object type id.
			string[] configIdParts = null;
			ConnectionStringHelper.Split(connectionString, new[] { "Config", "OT" }, out configIdParts, out var _);
			// The object type id from the string is used only when the caller passed a negative
			// id. A non-numeric value leaves objectTypeId at 0, because TryParse writes 0 on
			// failure.
			if (objectTypeId < 0 && configIdParts[1] != null)
			{
				long.TryParse(configIdParts[1], out objectTypeId);
			}
			// First check the instance and then the object type id, just in case
			var instance = configIdParts[0];
			// A known object type id takes precedence over the instance id from the string. A
			// failed lookup triggers one full cache rebuild and a second lookup, and a warning is
			// logged when the second lookup succeeds.
			if (objectTypeId != -1)
			{
				instance = ResolveConfigurationIdForObjectType(operationContext, objectTypeId, placeholderOnly);

				// If lookup by object type id failed, refresh the cache and try again
				if (instance == null)
				{
					RefreshCachedConfigurationInfo(operationContext);
					instance = ResolveConfigurationIdForObjectType(operationContext, objectTypeId, placeholderOnly);

					if (instance != null)
					{
						EventLog.WriteEntry("M-Files", "External Object Type configuration instance info was refreshed successfully." + "\n" +
							string.Format("( Service: \"{0}\" ({1}), Object Type: {2} )", Name, Guid, objectTypeId),
								EventLogEntryType.Warning);
					}
				}

			}
			else if (instance == null)
			{
				// With neither an object type id nor an instance id, there is nothing to open.
				throw new System.Exception(ErrorStrings.Jalmetra_NoObjectTypeToOpenConnection);
			}

			// The instance must be non-empty and present in configurationIds, or the same
			// no-configuration error is thrown.
			if (String.IsNullOrEmpty(instance))
			{
				if (String.IsNullOrEmpty(instance))
					throw new Exception(ErrorStrings.Jalmetra_NoConfigurationFound);
			}
			else if (!configurationIds.ContainsKey(instance))
			{
				// Configuration with such instance id doesn't exist locally
				throw new Exception(ErrorStrings.Jalmetra_NoConfigurationFound);
			}

			// Load configuration
			var columnsChanged = false;
			// Placeholder connections load without validation. Otherwise, validation also reports
			// whether the source columns changed.
			if (placeholderOnly)
			{
				config = ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, instance);
			}
			else
			{
				config = LoadAndValidateConfiguration(operationContext, instance, out columnsChanged);
			}

			// A conflict flag blocks opening unless this service saved the object type within the
			// last 120 seconds. Example: a save at 10:00:00 allows an open at 10:01:30 (90 s), but
			// an open at 10:02:30 (150 s) removes the entry and throws.
			if (config.ObjectTypeConflict && !placeholderOnly)
			{
				// Only throw if hasn't been saved lately
				lock (configSaveTimes)
				{
					if (!configSaveTimes.ContainsKey(objectTypeId))
					{
						throw new Exception(ErrorStrings.Jalmetra_ResaveNeeded);
					}
					// Only do check if it is older than 2 minutes
					else if ((DateTime.Now - configSaveTimes[objectTypeId]) > TimeSpan.FromSeconds(120.0))
					{
						configSaveTimes.Remove(objectTypeId);
						throw new Exception(ErrorStrings.Jalmetra_ResaveNeeded);
					}
				}
			}

			// Changed source columns mean the stored mappings no longer match, so a full
			// connection is refused until the configuration is saved again.
			if (columnsChanged && !placeholderOnly)
			{
				throw new Exception(ErrorStrings.Jalmetra_NoConnectConfigError);
			}

			// The flag is set on the loaded configuration so the subclass connection can act on
			// it.
			config.PlaceholderOnly = placeholderOnly;
			return OpenConnection(config, VaultApplication.StopToken);
		}

		internal string ResolveConfigurationIdForObjectType(IOperationContext operationContext, Int64 objectTypeId, bool placeholderOnly)
		{
			// Without the server capability, the choice is the first enabled cached status for the
			// object type, otherwise the first one of any state, otherwise null. The configuration
			// is not loaded to check it.
			if (!PreferValidConfigurationInstanceEnabled())
			{
				// Legacy resolution: the first enabled candidate known from the cached
				// configuration info wins, otherwise the first candidate. It does NOT
				// check whether that configuration loads.
				string legacyInstanceId = FindConnectionStatus(s =>
					s.ObjectTypeId == objectTypeId && s.Enabled == true)?.InstanceId;

				if (legacyInstanceId == null)
				{
					var statusByObjectType = FindConnectionStatus(s => s.ObjectTypeId == objectTypeId);
					if (statusByObjectType == null)
					{
						return null;
					}

					legacyInstanceId = statusByObjectType.InstanceId;
				}

				return legacyInstanceId;
			}

			// Gather every candidate for this object type first (instead of returning the
			// first match) so duplicates can be detected and resolved in a deterministic
			// order.
			var candidates = GetOrderedConfigurationCandidates(objectTypeId);

			// A single candidate is returned even if it is disabled or does not load. Only two or
			// more go through the selection and the diagnostic log.
			if (candidates.Count == 0)
				return null;

			if (candidates.Count == 1)
				return candidates[0].InstanceId;

			string chosenDescription;
			List<string> skippedDetails;
			string chosenInstanceId = ChooseAmongDuplicateInstances(operationContext, candidates, placeholderOnly,
				out chosenDescription, out skippedDetails);

			TraceDuplicateConfigurationInstances(objectTypeId, candidates, chosenInstanceId, chosenDescription, skippedDetails);

			return chosenInstanceId;
		}

		private string ChooseAmongDuplicateInstances(IOperationContext operationContext,
			List<ExternalObjectTypeConnectionStatus> candidates, bool placeholderOnly,
			out string chosenDescription, out List<string> skippedDetails)
		{
			skippedDetails = new List<string>();

			// Candidates arrive enabled-first. Example: A disabled, B enabled but failing to load,
			// and C enabled and loading are ordered B, C, A. B is skipped with its reason and C is
			// chosen.
			var enabledCandidates = candidates.FindAll(c => c.Enabled);

			if (enabledCandidates.Count == 0)
			{
				// With no enabled candidate, the first one in cache order is kept.
				chosenDescription = "no instance is enabled; keeping the legacy first-match choice";
				return candidates[0].InstanceId;
			}

			foreach (var candidate in enabledCandidates)
			{
				string failureReason;
				if (CanLoadConfiguration(operationContext, candidate.InstanceId, placeholderOnly, out failureReason))
				{
					chosenDescription = "its configuration loads and validates";
					return candidate.InstanceId;
				}

				skippedDetails.Add("\"" + candidate.InstanceId + "\": " + failureReason);
			}

			// When every enabled candidate fails, the first enabled one is returned anyway, and
			// the collected skip reasons go to the log.
			chosenDescription = "no enabled instance's configuration loads and validates; falling back to the legacy choice";
			return enabledCandidates[0].InstanceId;
		}

		/// <summary>
		/// Whether the non-breaking mitigation for duplicate configuration instances
		/// is enabled. When it is not, object type resolution keeps
		/// the legacy first-match behavior.
		/// </summary>
		protected virtual bool PreferValidConfigurationInstanceEnabled()
		{
			// Any missing link in the capability chain gives false, which selects the legacy
			// resolution.
			return ApplicationContext?.ServerAccess?.Capabilities?.ExternalObjectTypes?.PreferValidConfigurationInstance == true;
		}

		/// <summary>
		/// Every configuration instance candidate for the given external object type,
		/// read from the cached configuration info, ordered enabled-first.
		/// </summary>
		private List<ExternalObjectTypeConnectionStatus> GetOrderedConfigurationCandidates(long objectTypeId)
		{
			List<ExternalObjectTypeConnectionStatus> candidates;
			lock (configuredConnectionStatuses)
			{
				// OrderByDescending is a stable sort, so candidates with the same Enabled value
				// keep their cache order.
				candidates = configuredConnectionStatuses.FindAll(s => s.ObjectTypeId == objectTypeId);
			}

			// Enabled instances first; disabled duplicates are the preferred skip targets.
			return candidates.OrderByDescending(s => s.Enabled).ToList();
		}

		/// <summary>
		/// Whether the given configuration instance can be loaded (and, unless
		/// <paramref name="placeholderOnly"/>, validated). On failure the reason is
		/// returned through <paramref name="failureReason"/>.
		/// </summary>
		protected virtual bool CanLoadConfiguration(IOperationContext operationContext, string instanceId,
			bool placeholderOnly, out string failureReason)
		{
			failureReason = null;
			try
			{
				// A placeholder only needs the configuration to load. Validation is not run.
				if (placeholderOnly)
				{
					ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, instanceId);
					return true;
				}

				bool columnsChanged;
				TConfig config = LoadAndValidateConfiguration(operationContext, instanceId, out columnsChanged);

				// An unchanged column set counts as loadable. A changed one runs validation again,
				// and the first WouldFailToRun or Error finding supplies the reason, with a
				// generic text if there is none.
				if (!columnsChanged)
				{
					return true;
				}

				var finding = ValidateConfiguration(operationContext, instanceId, config)
					.Find(f => f.Type == ValidationFindingType.WouldFailToRun || f.Type == ValidationFindingType.Error);
				failureReason = finding?.Description ?? "the configuration has validation errors";
				return false;
			}
			catch (Exception ex)
			{
				// Any load or validation exception means the instance cannot be used, and its
				// message becomes the reason.
				failureReason = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Logs a warning for the duplicate configuration instances, without flooding
		/// the log -- the warning is written at most once per unchanged candidate set
		/// for a given object type. Best effort: never throws.
		/// </summary>
		private void TraceDuplicateConfigurationInstances(long objectTypeId,
			List<ExternalObjectTypeConnectionStatus> candidates, string chosenInstanceId,
			string chosenDescription, List<string> skippedDetails)
		{
			// The key is the sorted instance ids plus the choice. For example, candidates "b" and
			// "a" with "a" chosen give "a, b -> a", so reordering alone does not cause a new log
			// entry.
			string candidateKey = string.Join(", ", candidates.Select(c => c.InstanceId).OrderBy(id => id))
				+ " -> " + chosenInstanceId;

			string loggedKey;
			if (loggedDuplicateConfigurations.TryGetValue(objectTypeId, out loggedKey) && loggedKey == candidateKey)
			{
				return;
			}

			// The key is stored before the write, so a failed write is not retried for the same
			// candidate set and choice.
			loggedDuplicateConfigurations[objectTypeId] = candidateKey;

			try
			{
				string instances = string.Join(", ", candidates.Select(c =>
					"\"" + c.InstanceId + "\" (" + (c.Enabled ? "enabled" : "disabled") + ")"));
				string skippedText = skippedDetails.Count == 0 ? string.Empty
					: "\nSkipped: " + string.Join("; ", skippedDetails);
				string message =
					"Multiple external object type configuration instances map to the same object type. "
					+ "Using instance \"" + chosenInstanceId + "\" (" + chosenDescription + ")." + "\n"
					+ string.Format("( Service: \"{0}\" ({1}), Object Type: {2}, ", Name, Guid, objectTypeId)
					+ "Instances: " + instances + " )" + skippedText;

				WriteDuplicateConfigurationDiagnostic(message);
			}
			catch (Exception)
			{
				// Diagnostics must never affect the configuration resolution.
			}
		}

		/// <summary>
		/// Writes a diagnostic entry for the duplicate configuration instances.
		/// Uses the Windows Event Log by default.
		/// </summary>
		protected virtual void WriteDuplicateConfigurationDiagnostic(string message)
		{
			// Writes a Warning entry to the Windows event log. Subclasses can redirect the output
			// by overriding this method.
			EventLog.WriteEntry("M-Files", message, EventLogEntryType.Warning);
		}

		private void SaveConfigToObjectType(IOperationContext operationContext, TConfig config)
		{
			// Writes the configuration into the vault object type: it marks the type external,
			// mirrors the enabled state and replaces every column mapping. It does nothing without
			// a declared object type.
			if (config.Declaration.ObjectTypeId == null)
				return;

			var columnMapping = new List<ColumnMappingData>();

			// Set config data in 
			// https://docs.microsoft.com/en-us/previous-versions/office/developer/m-files/dd265654(v%3doffice.15)
			ObjTypeAdmin admin = operationContext.TransactionVault.ObjectTypeOperations.GetObjectTypeAdmin((int)config.Declaration.ObjectTypeId);
			admin.ObjectType.External = true;
			columnMapping = config.ColumnMapping.ToList();

			admin.ObjectType.DisableExternalConnection = !config.Declaration.Enabled;

			var column = 0;
			// A new collection replaces all existing column mappings. Entries are keyed 1 to n in
			// list order, so three mappings get the keys 1, 2 and 3.
			admin.ColumnMappings = new ObjTypeColumnMappingsClass();
			foreach (var mapping in columnMapping)
			{
				var mover = new ObjTypeColumnMappingClass();
				mover.ObjectType = (int)config.Declaration.ObjectTypeId;
				mover.Ordinal = mapping.Ordinal;
				mover.SourceField = mapping.SourceColumnName;
				mover.PartOfInsert = false;
				mover.PartOfUpdate = false;
				mover.Type = (short)mapping.SourceType;

				if (mapping.MappingType == ColumnMappingType.Ignore)
				{
					mover.TargetPropertyDef = ColumnMapping.PSEUDOPROPERTYDEF_IGNORE;
				}
				else if (mapping.MappingType == ColumnMappingType.ObjectId)
				{
					mover.TargetPropertyDef = ColumnMapping.PSEUDOPROPERTYDEF_OBJECTID;
				}
				else if (mapping.MappingType == ColumnMappingType.Owner)
				{
					// On a real object type with an owner type, Owner maps to that owner object
					// type's OwnerPropertyDef. If the lookup fails, the column is ignored instead.
					// Other types use the pseudo owner definition.
					if (admin.ObjectType.RealObjectType && admin.ObjectType.HasOwnerType)
					{
						try
						{
							int ownerPD = operationContext.TransactionVault.ObjectTypeOperations.GetObjectTypeAdmin(admin.ObjectType.OwnerType).ObjectType.OwnerPropertyDef;
							mover.TargetPropertyDef = ownerPD;
						}
						catch (Exception)
						{
							mover.TargetPropertyDef = ColumnMapping.PSEUDOPROPERTYDEF_IGNORE;
						}
					}
					else
					{
						mover.TargetPropertyDef = ColumnMapping.PSEUDOPROPERTYDEF_OWNER;
					}
					mover.PartOfInsert = mapping.Insert;
				}
				else if (mapping.MappingType == ColumnMappingType.Parent)
				{
					// Parent columns are ignored for real object types and kept as value list
					// parents otherwise.
					if (admin.ObjectType.RealObjectType)
					{
						mover.TargetPropertyDef = ColumnMapping.PSEUDOPROPERTYDEF_IGNORE;
					}
					else
					{
						mover.TargetPropertyDef = ColumnMapping.VLI_PROPERTYDEF_PARENT;
						mover.PartOfInsert = mapping.Insert;
					}
				}
				else if (mapping.MappingType == ColumnMappingType.NameOrTitle)
				{
					mover.TargetPropertyDef = 0; // Means its not a property from server
					mover.PartOfInsert = mapping.Insert;
					mover.PartOfUpdate = mapping.Update;
				}
				else if (mapping.TargetPropertyDefId != null && mapping.TargetPropertyDefId != -1)
				{
					mover.TargetPropertyDef = (int)mapping.TargetPropertyDefId;
					mover.PartOfInsert = mapping.Insert;
					mover.PartOfUpdate = mapping.Update;
				}
				else
				{
					// A property mapping without a valid target aborts the write before
					// UpdateObjectTypeAdmin, so the object type keeps its previous settings.
					throw new Exception(string.Format(ErrorStrings.TargetDefinitionInvalidForColumn, mapping.SourceColumnName));
				}

				admin.ColumnMappings.Add(column + 1, mover);
				column++;
			}

			// Wipe statements to allow setting of mappings
			admin.InsertIntoStatement = "";
			admin.UpdateStatement = "";
			admin.DeleteStatement = "";
			admin.SelectExtIDStatement = "";
			admin.SelectStatement = "";
			admin.SelectStatementOneRecord = "";

			// See https://developer.m-files.com/Frameworks/External-Object-Types/External-object-type-connection-strings/#disable-the-batched-update-flag
			string targetConnString = admin.ConnectionString;
			// Each connection string key is adjusted according to its subclass hook. The string is
			// assigned back only when it actually changed.
			ConnectionStringHelper.ModifyKey(ref targetConnString, "m-files.batchedupdate", "true", this.UseBatchedRefresh(config));
			ConnectionStringHelper.ModifyKey(ref targetConnString, "disallowdatabaseconnectiontest", "true", this.DisallowTest(config));
			ConnectionStringHelper.ModifyKey(ref targetConnString, "AllowMultivalues", "true", this.AllowMultiValues(config));
			if (targetConnString != admin.ConnectionString)
				admin.ConnectionString = targetConnString;

			// A single admin update commits the external flag, the disabled state, the mappings,
			// the cleared statements and the connection string together.
			operationContext.TransactionVault.ObjectTypeOperations.UpdateObjectTypeAdmin(admin);

		}

		protected virtual bool UseBatchedRefresh(TConfig config)
		{
			// The base class returns false for all three connection string hooks. Subclasses
			// override them per configuration.
			return false;
		}

		protected virtual bool DisallowTest(TConfig config)
		{
			return false;
		}

		protected virtual bool AllowMultiValues(TConfig config)
		{
			return false;
		}

		#region &&& Internal Classes

		protected static class Strs
		{
			/// <summary>
			/// These labels name the section that column mapping findings and configuration
			/// findings are filed under.
			/// </summary>
			public const string ColumnMappings = "Column Mappings";
			public const string Configuration = "Configuration";
		}

		protected ValidationFinding NewColMapFinding(ValidationFindingType failureType, string message, params string[] keys) =>
			NewColMapFinding(failureType, message, keys.AsEnumerable());

		protected ValidationFinding NewColMapFinding(ValidationFindingType failureType, string message, IEnumerable<string> keys) =>
			new ValidationFinding(failureType, Strs.ColumnMappings, string.Join(", ", keys), Strs.ColumnMappings, message);

		protected ValidationFinding NewConfigFinding(ValidationFindingType failureType, string message, params string[] keys) =>
			new ValidationFinding(failureType, Strs.Configuration, string.Join(", ", keys), Strs.Configuration, message);


		#endregion
	}
}
