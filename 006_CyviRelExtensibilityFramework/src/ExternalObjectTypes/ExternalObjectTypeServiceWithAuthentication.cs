using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalObjectTypes;
using System.Threading;

using System.Diagnostics;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Interfaces.Domain;
using CyviRel.Extensibility.Framework.Common;

using System.Collections.Concurrent;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    /// <summary>
    /// Base configurable service with authentication support.
    /// </summary>
    /// <typeparam name="TConfig">Configuration type.</typeparam>
    public abstract class ExternalObjectTypeServiceWithAuthentication<TConfig> : ExternalObjectTypeService<TConfig>, IAuthenticationDataSupport
        where TConfig : ExternalObjectTypeConfiguration, new()
    {
        public static class ConnectorSpecialUsers
        {
            #region Constants

            /// <summary>
            /// Setting this as the authentication account name will result in the
            /// authentication configuration displaying the user account interface
            /// for connection authentication data entry.
            /// </summary>
            /// <remarks>
            /// This will be translated into uses of <see cref="CyviRel.Extensibility.Authentication.ExtensionAuthenticationSpecialUserType"/> in plug-ins.
            /// </remarks>
            public const string Common = "common";

            #endregion Constants
        }

        /// <summary>
        /// Static fields, so entries are shared by every service instance of the same closed
        /// generic type and survive configuration reloads; each dictionary is keyed by
        /// configuration instance ID.
        /// </summary>
        private static ConcurrentDictionary<string, CyviRel.Extensibility.Authentication.AuthenticationData> authenticationDataDictionary = new ConcurrentDictionary<string, CyviRel.Extensibility.Authentication.AuthenticationData>();
        private static ConcurrentDictionary<string, RemoteRef<IAuthenticationDataStore>> authenticationDataStoreDictionary = new ConcurrentDictionary<string, RemoteRef<IAuthenticationDataStore>>();
        /// <summary>
        /// Maps the declared object type ID back to its instance ID, so the long-keyed lookups
        /// below can find credentials. Filled only by the GetConfiguration and
        /// SetAuthenticationDataStore paths.
        /// </summary>
        private static ConcurrentDictionary<long, string> confInstanceIdByObjTypeId = new ConcurrentDictionary<long, string>();

        #region Contructor

        #region Base Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ExternalObjectTypeServiceWithAuthentication{TConfig}"/> class.
        /// </summary>
        /// <param name="operationContext">Operation context.</param>
        /// <param name="vaultApplication">M-Files vault application object.</param>
        public ExternalObjectTypeServiceWithAuthentication(IOperationContext operationContext, VaultApplication vaultApplication)
           : base(operationContext, vaultApplication)
        {}
        #endregion Base Constructor

        #endregion Constructor

        #region Overrides

        /// <inheritdoc />
        public override List<IConfigurationDomainCommand> GetServiceSubDomainCommands(string instance)
        {
            // The base list may be null, which is why it is replaced with an empty list before the
            // command is added.
            List<IConfigurationDomainCommand> output = base.GetServiceSubDomainCommands(instance);

            var sourceCommon = new ExtendedVaultExtensionMethodSource
            {
                Read = this.GetExtendedVaultExtensionMethodCall(instance, "AuthenticateCommon", null)
            };

            // The ID must match the method name checked in ExecuteCustomExtensionMethod, otherwise
            // invoking the command falls through to the base handler.
            var commandAuthenticationCommon = new ConfigurationDomainCommand
            {
                ID = "AuthenticateCommon",
                ExtensionMethod = new MethodSourceDefinition(sourceCommon),
                DisplayName = "Authenticate Common User",
                HelpText = "",
                ConfirmMessage = "",
                Locations = new List<ICommandLocation>
                {   
                    new DomainMenuCommandLocation(82, "key", true, false)
                }
            };

            if (output == null)
            {
                output = new List<IConfigurationDomainCommand>();
            }

            output.Add(commandAuthenticationCommon);

            return output;
        }

        protected override void OnConfigurationRemove(IOperationContext operationContext, string instanceId)
        {
            // if the stored data contain this value, remove that
            if(confInstanceIdByObjTypeId.Values.Contains(instanceId))
            {
                // FirstOrDefault returns a default pair when a concurrent removal has already
                // taken the entry; TryRemove on that key then does nothing unless some type was
                // registered under ID zero.
                KeyValuePair<long, string> kvp = new KeyValuePair<long, string>();
                // Only the first object type mapped to this instance is removed; if one instance
                // were mapped from several IDs, the rest would stay.
                kvp = confInstanceIdByObjTypeId.FirstOrDefault((pair) => pair.Value.Equals(instanceId));
                confInstanceIdByObjTypeId.TryRemove(kvp.Key, out _);
            }

            // The local mapping is cleared first, then the base removal runs.
            base.OnConfigurationRemove(operationContext, instanceId);
        }

        /// <inheritdoc />
        public override string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instance, string method, Dictionary<string, object> inputs)
        {
            // A string literal equal to "AuthenticateCommon", the command ID registered in
            // GetServiceSubDomainCommands.
            if (method == "AuthenticateCommon")
            {
                return HandleAuthenticateExtensionMethod(operationContext, instance, inputs, ConnectorSpecialUsers.Common);
            }
            return base.ExecuteCustomExtensionMethod(operationContext, instance, method, inputs);
        }

        /// <summary>
        /// Handles the authentication extension method.
        /// </summary>
        /// <param name="operationContext">Context.</param>
        /// <param name="instance">Instance ID.</param>
        /// <param name="inputs">Inputs.</param>
        /// <param name="specialUser">For the <see cref="ConnectorSpecialUsers.Common"/>, this will be "common".</param>
        /// <returns>Command response.</returns>
        public virtual string HandleAuthenticateExtensionMethod(IOperationContext operationContext, string instance, Dictionary<string, object> inputs, string specialUser)
        {
            var response = new ConfigurationDomainCommandResponse();
            var authenticateUserDirective = new AuthenticateUser();
            // The directive is attached before it is filled; the request option is added to it at
            // the end.
            response.Directives.Add(authenticateUserDirective);

            AuthenticationInfoCollection authInfos = null;
            if(specialUser == ConnectorSpecialUsers.Common)
            {
                // The configuration here comes from the cached connection status unless none is
                // cached, so an unsaved edit may not be reflected.
                authInfos = this.GetSupportedAuthentications(operationContext, instance, AuthenticationReason.PerformRepositoryOperation);
            }
            else
            {
                // Currently only the common user is supported.
                throw new NotImplementedException($"Authentication for the special user \"{specialUser}\" has not been implemented.");
            }
            var opt = new AuthenticationRequest
            {
                RepositoryId = instance,
                RepositoryDiplayName = GetDisplayName(operationContext, instance, true),
                AccountIdentifier = specialUser
            };

            // With no supported authentication the request is still sent, carrying only the
            // repository and account fields.
            if(authInfos != null && authInfos.Count != 0)
            {
                AuthenticationInfo info;
                // Picks the first entry marked IsDefault, else the first entry. For example, with
                // entries A, B (default), C (default), B is used.
                if(authInfos.Count > 1)
                {
                    // If there are multiple AuthInfos, return the first IsDefault,
                    // or the first one if there isn't a default.
                    info = authInfos.FirstOrDefault(i => i.IsDefault);
                    if (info == null)
                    {
                        info = authInfos[0];
                    }
                }
                else
                {
                    info = authInfos[0];
                }

                opt.Name = info.Name;
                opt.AssemblyName = info.ProviderName;
                opt.IsDefault = info.IsDefault;
                opt.IsScopeIndependent = false;
                opt.BridgeClassName = "CyviRel.AuthenticationProviders.AuthenticationBridges.AuthenticationBridge";
                if(info.Configuration != null)
                {
                    foreach(var pair in info.Configuration)
                    {
                        // Add throws on a duplicate key, so the configuration collection on a
                        // fresh request must start empty.
                        opt.Configuration.Add(pair.Key, pair.Value);
                    }
                }
            }

            authenticateUserDirective.AuthenticationOptions.Add(opt);
            // Serialized through the configuration manager so the client can act on the
            // AuthenticateUser directive.
            return ConfigurationManager.SerializeObject(this, response);
        }

        /// <inheritdoc />
        public override ConfiguredInstanceData<TConfig> GetConfiguredInstanceData(IOperationContext operationContext, string instanceId, TConfig configuration = null)
        {
            var result                  = base.GetConfiguredInstanceData(operationContext, instanceId, configuration);

            // Only an Enabled status is downgraded; a status that is already an error or disabled
            // is left as it is.
            if (result.DomainStatusSummary.Status == DomainStatus.Enabled)
            {
                // If the "Common" user is required, check that it has been authenticated
                var supportedAuths = this.GetSupportedAuthentications(result.Configuration, instanceId, AuthenticationReason.PerformRepositoryOperation);
                // The check is against stored server credentials for the common user, not against
                // the in-memory data set through SetAuthenticationData.
                if (supportedAuths != null && supportedAuths.Count != 0 && !IsCommonUserAuthenticated(instanceId))
                {
                    result.DomainStatusSummary.Status = DomainStatus.Error;
                    result.DomainStatusSummary.Label = "Error";
                }
            }

            return result;
        }

        /// <summary>
        /// The base findings are yielded first, then the authentication finding, which uses the new
        /// configuration but the stored sign-in state of the existing instance.
        /// </summary>
        public override IEnumerable<ValidationFinding> RunCustomValidation(IOperationContext operationContext, string instance, TConfig newConfiguration)
        {
            foreach(var cv in base.RunCustomValidation(operationContext,instance, newConfiguration))
            {
                yield return cv;
            }

            // Provide an error if the common user isn't authenticated.
            var supportedAuths = this.GetSupportedAuthentications(newConfiguration, instance, AuthenticationReason.PerformRepositoryOperation);
            if (supportedAuths != null && supportedAuths.Count != 0 && !IsCommonUserAuthenticated(instance))
            {
                yield return NewConfigFinding(
                    ValidationFindingType.Error,
                    ErrorStrings.Jalmetra_ConnectionNotAuthenticated,
                    "");
            }
        }
        #endregion Overrides

        /// <summary>
        /// Checks if the common user has been authenticated.
        /// </summary>
        /// <param name="instanceId">Instance ID.</param>
        /// <returns>True if the common user has been authenticated.</returns>
        public bool IsCommonUserAuthenticated(string instanceId)
        {
            // Asks the server whether credentials are stored for this instance under the Common
            // special user.
            return ApplicationContext.ServerAccess.ExternalObjectTypes
                .IsExtensionAuthenticationSet(instanceId, ExtensionAuthenticationSpecialUserType.Common);
        }

        /// <summary>
        /// Opens a connection to a specific configured instance.
        /// </summary>
        /// <param name="operationContext">Context.</param>
        /// <param name="instanceId">Instance ID.</param>
        /// <returns>Connection for access to the external repository.</returns>
        public IExternalObjectTypeConnection OpenConnection(IOperationContext operationContext, string instanceId, AuthenticationData authenticationDataCbn = null)
        {
            // Forces a reload so the connection is opened with the current saved configuration
            // rather than the cached status copy.
            var config = GetConfiguration(operationContext, instanceId, true);
            return OpenConnection(config, this.VaultApplication.StopToken, authenticationDataCbn);
        }

        /// <inheritdoc />
        public override IExternalObjectTypeConnection OpenConnection(TConfig config, CancellationToken stopToken)
        {
            // Passes no authentication data, so implementations must cope with a null argument.
            return OpenConnection(config, stopToken, null);
        }

        /// <summary>
        /// Opens a connection to a specific configured instance.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="stopToken">The stop token.</param>
        /// <param name="authenticationData">legacy connector authentication data<see cref="AuthenticationData"/> </param>
        /// <returns>Connection for access to the external repository.</returns>
        public abstract IExternalObjectTypeConnection OpenConnection(TConfig config, CancellationToken stopToken, AuthenticationData authenticationData = null);

        /// <summary>
        /// Gets supported authentications.
        /// </summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="reason">This is the reason why the authentication collection is being retrieved. The various reasons may require different authentication data to be available.</param>
        /// <returns>The supported authentications.</returns>
        public virtual AuthenticationInfoCollection GetSupportedAuthentications(IOperationContext operationContext, string instanceId, AuthenticationReason reason)
        {
            var config                  = GetConfiguration(operationContext, instanceId);
            return GetSupportedAuthentications(config, instanceId, reason);
        }

        /// <summary>
        /// Gets supported authentications. <see cref="GetConfiguration(IOperationContext, string, bool)"/>
        /// </summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="reason">This is the reason why the authentication collection is being retrieved. The various reasons may require different authentication data to be available.</param>
        /// <returns>The supported authentications.</returns>
        public abstract AuthenticationInfoCollection GetSupportedAuthentications(TConfig config, string instanceId, AuthenticationReason reason);

        /// <summary>
        /// Returns the cached status configuration unless forced or none is cached. Either path
        /// also records the object type ID mapping as a side effect.
        /// </summary>
        private TConfig GetConfiguration(IOperationContext operationContext, string instanceId, bool forceLoadConfiguration = false)
        {
            TConfig config;
            bool configurationChanged;

            var status = this.FindConnectionStatus(
                (cs =>
                {
                    return (cs.InstanceId == instanceId);
                }));
            if (forceLoadConfiguration == false && status != null && status.Configuration != null)
            {
                LogManager
                    .GetLogger<ExternalObjectTypeServiceWithAuthentication<TConfig>>()
                    .Debug($"Using cached configuration for instance '{instanceId}'.");
                // "as" yields null if the cached configuration is of another type, and the
                // Declaration access below would then throw.
                config = status.Configuration as TConfig;
            }
            else
            {
                config = LoadAndValidateConfiguration(
                    operationContext,
                    instanceId,
                    out configurationChanged);
            }
            if (config.Declaration?.ObjectTypeId != null)
            {
                confInstanceIdByObjTypeId[(long)config.Declaration.ObjectTypeId] = instanceId;
            }

            return config;
        }

        /// <summary>
        /// Cache-only lookup. Returns null when no connection status or configuration is held, and
        /// never loads or validates.
        /// </summary>
        private TConfig GetConfiguration(string instanceId)
        {
            TConfig config = default(TConfig);
            var status = this.FindConnectionStatus(
                (cs =>
                {
                    return (cs.InstanceId == instanceId);
                }));
            if (status != null && status.Configuration != null)
            {
                config = status.Configuration as TConfig;
            }
            return config;
        }

        /// <inheritdoc />
        public void SetAuthenticationData(string instanceId, AuthenticationData authenticationData)
        {
            authenticationDataDictionary[instanceId] = authenticationData;
        }

        /// <inheritdoc />
        public void SetAuthenticationDataStore(string instanceId, IAuthenticationDataStore authenticationDataStore)
        {
            // Stored wrapped in a RemoteRef; Target is read back on use and may be null.
            authenticationDataStoreDictionary[instanceId] = RemoteRef.Wrap<IAuthenticationDataStore>(authenticationDataStore);
            // Credentials are fetched right away only when a configuration is already cached;
            // otherwise they are fetched on demand by TryGetAuthenticationData.
            var config = GetConfiguration(instanceId);
            if (config != null)
            {
                if (config.Declaration?.ObjectTypeId != null)
                {
                    confInstanceIdByObjTypeId[(long)config.Declaration.ObjectTypeId] = instanceId;
                }
                this.RetrieveAuthenticationData(config, instanceId);
            }
        }

        /// <summary>
        /// Attempts to retrieve authentication data for the specified instance ID.
        /// </summary>
        /// <param name="instanceId">Instance ID of the external object type.</param>
        /// <param name="authData">Authentication data, or null.</param>
        /// <returns>True if the authentication data was retrieved.</returns>
        protected bool TryGetAuthenticationData(string instanceId, out AuthenticationData authData)
        {
            authData = null;
            // An entry, once stored, is returned without refreshing it from the store.
            if (authenticationDataDictionary.TryGetValue(instanceId, out authData))
            {
                return true;
            }
            // The config may be null here; the abstract GetSupportedAuthentications receives it as
            // is.
            var config = GetConfiguration(instanceId);
            // Failures are logged on this on-demand path only, not when the store is first set.
            this.RetrieveAuthenticationData(config, instanceId, true);
            return authenticationDataDictionary.TryGetValue(instanceId, out authData);
        }

        /// <summary>
        /// Attempts to retrieve authentication data store for the specified instance ID.
        /// </summary>
        /// <param name="instanceId">Instance ID of the external object type.</param>
        /// <param name="authDataStore">Authentication data, or null.</param>
        /// <returns>True if the authentication data store was retrieved.</returns>
        protected bool TryGetAuthenticationDataStore(string instanceId, out IAuthenticationDataStore authDataStore)
        {
            authDataStore = null;
            RemoteRef<IAuthenticationDataStore> remoteAuthDataStore;
            if (authenticationDataStoreDictionary.TryGetValue(instanceId, out remoteAuthDataStore))
            {
                authDataStore = remoteAuthDataStore.Target;
            }
            return authDataStore != null;
        }

        /// <summary>
        /// Attempts to retrieve authentication data for the specified ObjectType ID.
        /// </summary>
        /// <param name="objId">ObjectType ID.</param>
        /// <param name="authData">Authentication data, or null.</param>
        /// <returns>True if the authentication data was retrieved.</returns>
        protected bool TryGetAuthenticationData(long objId, out AuthenticationData authData)
        {
            authData = null;
            string instanceId;
            // Fails when no configuration for that object type has been loaded yet, since the map
            // is filled lazily.
            if (confInstanceIdByObjTypeId.TryGetValue(objId, out instanceId))
            {
                if (TryGetAuthenticationData(instanceId, out authData))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Attempts to retrieve authentication data store for the specified ObjectType ID.
        /// </summary>
        /// <param name="objId">ObjectType ID.</param>
        /// <param name="authDataStore">Authentication data, or null.</param>
        /// <returns>True if the authentication data was retrieved.</returns>
        protected bool TryGetAuthenticationDataStore(long objId, out IAuthenticationDataStore authDataStore)
        {
            authDataStore = null;
            string instanceId;
            if (confInstanceIdByObjTypeId.TryGetValue(objId, out instanceId))
            {
                if (TryGetAuthenticationDataStore(instanceId, out authDataStore))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Retrieves authentication data for the specified configuration.
        /// </summary>
        /// <remarks>
        /// If the authentication data store and supported authentications
        /// are set, then this will call
        /// <see cref="IAuthenticationDataStore.RetrieveAuthenticationData(AuthenticationInfoCollection)"/>.
        /// </remarks>
        /// <param name="config">External object type configuration.</param>
        /// <param name="instanceId">External object type instance ID.</param>
        private void RetrieveAuthenticationData(TConfig config, string instanceId, bool logOnFailure = false)
        {
            var supportedAuths = this.GetSupportedAuthentications(config, instanceId, AuthenticationReason.PerformRepositoryOperation);
            // No supported authentication means no retrieval and no logging, and nothing is stored
            // for the instance.
            if (supportedAuths == null || supportedAuths.Count == 0)
            {
              //there is  no authentication needed so do nothing.
              return;
            }

            IAuthenticationDataStore authDataStore;
            if (this.TryGetAuthenticationDataStore(instanceId, out authDataStore))
            {
                // A null result leaves any data already stored for the instance in place.
                var authData = authDataStore.RetrieveAuthenticationData(supportedAuths);
                if (authData != null)
                {
                    this.SetAuthenticationData(instanceId, authData);
                }
                else if (logOnFailure == true)
                {
                    var message = "Retrieving External Object Type connection authentication data failed.\n" +
                        $"( Service: \"{this.Name}\" ({this.Guid}), Instance: \"{instanceId}\" )";
                    LogManager.GetLogger<ExternalObjectTypeServiceWithAuthentication<TConfig>>().Warn($"{message}");
                    // Written to the Windows event log under the "M-Files" source as well as the
                    // framework log.
                    EventLog.WriteEntry("M-Files", message, EventLogEntryType.Warning);
                }
            }
            else if (logOnFailure == true)
            {
                var message = $"External Object Type service missing authentication data store.\n" +
                    $"( Service: \"{this.Name}\" ({this.Guid}), Instance: \"{instanceId}\" )";
                LogManager.GetLogger<ExternalObjectTypeServiceWithAuthentication<TConfig>>().Warn($"{message}");
                EventLog.WriteEntry("M-Files", message, EventLogEntryType.Warning);
            }

        }


    }
}
