using CyviRel.Extensibility.Framework.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using CyviRel.Extensibility.Terminologies;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.GroundLink;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.JsonAdaptor;
using SolviVio.Configuration.JsonEditor;
using MFilesAPI;
using System.IO;
using SolviVio.Configuration.Domain.Dashboards;
using static SolviVio.Configuration.SecurityAttribute;

namespace CyviRel.Extensibility.Framework.Applications
{
    public partial class ConfigurableService<TConfig>
    {
        /// <summary>
        /// Vault access rights which all must be held to execute the extension methods.
        /// </summary>
        private static readonly int[] RequiredVaultAccessValues =
        {
            1, 2, 4, 8, 16, 32, 64, 128, 256, 1024, 2048, 8192, 16384, 65536, 131072,
            524288, 1048576, 4194304, 8388608, 16777216, 33554432, 134217728, 268435456, 536870912
        };

        /// <summary>
        /// Executes an extension method.
        /// </summary>
        /// <param name="operationContext">Context in which the operation is performed</param>
        /// <param name="instance">
        /// Specific instance of this service. 
        /// Empty string indicates the responsible object of the whole service (not a sub-instance).
        /// Ignored for services that do no support domains.
        /// </param>
        /// <param name="method">The method to execute</param>
        /// <param name="input">
        /// The input of the method (serialized dictionary). 
        /// Content depends on the extension method.
        /// </param>
        /// <returns>Output of the method (serialized)</returns>
        public virtual string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            // Diagnostics get the first chance at every call, so a method they claim never reaches
            // the switch below.
            if(VaultApplication.Diagnostics?.CanHandleExtensionMethod(operationContext, instance, method, input) ?? false)
            {
                return VaultApplication.Diagnostics.ProcessExtensionMethod(operationContext, instance, method, input);
            }

            // Every standard method receives the same parsed dictionary; the raw input string is
            // not passed on.
            Dictionary<string, object> inputs = ConfigurationManager.DeserializeObject<Dictionary<string, object>>(this, input);

            switch (method)
            {
                case ConfigurationMethods.GetCommands:
                    return GetCommandsExtensionMethodImpl(operationContext, instance, method, inputs);

                case ConfigurationMethods.GetAvailableConfigurations:
                    {
                        return GetAvailableConfigurationsExtensionMethodImpl(operationContext, inputs);
                    }

                case ConfigurationMethods.GetSchema:
                    return GetSchemaExtensionMethodImpl(operationContext, instance, inputs);

                case ConfigurationMethods.GetConfiguration:
                    return GetConfigurationExtensionMethodImpl(operationContext, instance, inputs, loadFullConfiguration: false);

                case ConfigurationMethods.ValidateConfigurationSyntax:
                    // This is the only case that falls through to the shared success return;
                    // syntax errors surface as exceptions from the call.
                    ValidateConfigurationSyntaxExtensionMethodImpl(operationContext, instance, inputs);
                    break;

                case ConfigurationMethods.ValidateConfiguration:
                    {
                        return ValidateConfigurationExtensionMethodImpl(operationContext, instance, inputs);
                    }

                case ConfigurationMethods.SaveConfiguration:
                    {
                        return SaveConfigurationExtensionMethodImpl(operationContext, instance, inputs);
                    }

                case ConfigurationMethods.OnSaveConfigurationExecuted:
                    return OnSaveConfigurationExecutedExtensionMethodImpl(operationContext, instance, inputs);
                case ConfigurationMethods.GetDashboard:
                    return GetDashboardExtensionMethodImpl(operationContext, instance, inputs);
                case ConfigurationMethods.GetStatusSummary:                    
                    return GetStatusSummaryImpl(operationContext, instance, inputs);     
                case ConfigurationMethods.GetDomain:
                    return GetDomainImpl(operationContext, instance, inputs);
                case ConfigurationMethods.ShowDiagnostics:
                    return ShowDiagnosticsImpl(operationContext, instance, inputs);
                default:
                    // Unknown methods are forwarded so subclasses can add methods by overriding
                    // ExecuteCustomExtensionMethod.
                    return ExecuteCustomExtensionMethod(operationContext, instance, method, inputs);
            }
            return Success;
        }

        /// <summary>
        /// Executes the extension methods that are not handled by the standard configuration methods.
        /// </summary>
        /// <param name="operationContext">Context in which the operation is performed</param>
        /// <param name="instance">Instance of this service.</param>
        /// <param name="method">The method to execute</param>
        /// <param name="inputs">Inputs for method.</param>
        /// <returns>Output of the method (serialized)</returns>
        public virtual string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instance, string method, Dictionary<string, object> inputs)
        {
            switch (method)
            {
                case ConfigurationMethods.LoadDefaultConfiguration:
                    return LoadDefaultConfigurationImpl(operationContext, instance, inputs);
                case ConfigurationMethods.GetTerms:
                    return GetTermsExtensionMethodImpl(operationContext, instance, inputs);
                default:
                    // Unhandled method IDs fail loudly rather than returning an empty result.
                    throw new NotImplementedException(Name + " does not implement the extension method \"" + method + "\".");
            }
        }

        /// <summary>
        /// Checks whether the current user may execute the extension methods of this service.
        /// </summary>
        /// <param name="operationContext">Context in which the operation is performed</param>
        /// <param name="instance">Instance of this service.</param>
        /// <param name="method">The method to execute</param>
        /// <returns>True if the user holds all the required vault access rights.</returns>
        public virtual bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method)
        {
            var accessChecker = new VaultAccessChecker(operationContext);
            // Access is granted only if every listed right is held; a single missing right denies
            // the whole call.
            return RequiredVaultAccessValues.All(access => accessChecker.CheckVaultAccess((MFVaultAccess)access));
        }

        /// <summary>
        /// Gets display name for given instance.
        /// </summary>
        /// <remarks>
        /// Could be instance loaded configuration name or the display name of the responsible class.
        /// </remarks>
        /// <param name="operationContext">Context in which the operation is performed</param>
        /// <param name="instanceId">Instance id to get display name for as long as it's available</param>
        /// <param name="acceptsCachedName">
        /// If the method accepts cached name from non-server side variable for the display name. Default: true
        /// </param>
        /// <returns>Display name for the given instance</returns>
        protected virtual string GetDisplayName(IOperationContext operationContext, string instanceId, bool acceptsCachedName = true)
        {
            // Default uses the instance ID itself; callers fall back to the ID again if an
            // override returns null or empty.
            return instanceId;
        }

        /// <summary>
        /// Get configuration commands.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <param name="instance">Instance to fetch commands for.</param>
        /// <param name="method">Extension method.</param>
        /// <param name="inputs">Inputs for method.</param>
        /// <returns></returns>
        public virtual string GetCommandsExtensionMethodImpl(IOperationContext operationContext, string instance, string method, Dictionary<string, object> inputs)
        {
            var commands = new List<IConfigurationDomainCommand>();
            // An empty instance means the service itself rather than one of its sub-domains.
            if (String.IsNullOrEmpty(instance))
            {
                commands = GetServiceCommands(operationContext);
            }
            else
            {
                commands = GetServiceSubDomainCommands(instance);
            }

            return ConfigurationManager.SerializeObject(this, commands);
        }

        /// <summary>
        /// Get available configurations.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <param name="inputs">Inputs for method.</param>
        /// <returns></returns>
        public virtual string GetAvailableConfigurationsExtensionMethodImpl(IOperationContext operationContext, Dictionary<string, object> inputs)
        {
            var available = GetServiceSubDomains(operationContext);

            return ConfigurationManager.SerializeObject(this, available);
        }

        /// <summary>
        /// Returns the schema JSON of this service's configuration.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <param name="instance">Instance to fetch schema for.</param>
        /// <param name="inputs">Inputs for method.</param>
        /// <returns></returns>
        public virtual string GetSchemaExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            // The schema is always generated from TConfig; the instance argument does not change
            // the result.
            var schema = new SchemaGenerator()
            {
                ConfigurationRequestContext = new ConfigurableServiceConfigurationRequestContext(operationContext, ApplicationContext)
            };

            var serviceSchema = schema.GenerateSchema(typeof(TConfig))
                .ToJson();

            return serviceSchema;
        }

        /// <summary>
        /// Gets the current configuration content.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <param name="instance">Instance to fetch configuration for.</param>
        /// <param name="inputs">Inputs for method.</param>
        /// <param name="loadFullConfiguration">true for returning the actual configuration, false for editor.</param>
        /// <returns></returns>
        public virtual string GetConfigurationExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs, bool loadFullConfiguration)
        {
            var configurationString = ConfigurationManager.LoadConfigurationData<TConfig>(operationContext, this, instance);

            // The editor path masks passwords; only callers asking for the full configuration get
            // stored secrets.
            if(loadFullConfiguration == false)
            {
                return EraseConfigurationPasswords(operationContext, configurationString);
            }

            return configurationString;
        }

        #region List fetching magic
        /// <summary>
        /// Erases the password values from JSON and replaces them with <see cref="PasswordDisplayValue"/>.
        /// </summary>
        /// <param name="configurationData">Configuration contents as JSON</param>
        /// <returns>Configuration contents with erased passwords</returns>
        protected virtual string EraseConfigurationPasswords(IOperationContext operationContext, string configurationData)
        {
            // Fetch json paths to the properties that have security enabled.
            var securityContainer = GetSecurityAttributeJsonPaths();

            // Configurations without password fields are returned untouched, even if they are not
            // valid JSON.
            if (securityContainer.PasswordPaths.Any())
            {
                JObject json = null;
                try
                {
                    // Dates are kept as strings so the round trip through JObject does not rewrite
                    // their format.
                    json = JsonConvert.DeserializeObject<JObject>(configurationData, new JsonSerializerSettings() { DateParseHandling = DateParseHandling.None });
                }
                catch (Exception)
                {
                    // Unparsable configuration is handled below.
                }

                if (json != null)
                {
                    // Erase passwords.
                    return ErasePasswords(json, securityContainer.PasswordPaths);
                }

                // Only system administrators get the unparsable configuration as is.
                if (ResolveUserLevel(operationContext) != UserLevel.UserLevelSysAdmin)
                {
                    // Non-administrators get this message instead of raw text that may contain
                    // unmasked passwords.
                    return "The configuration contains invalid JSON syntax. Contact your system administrator for resolving the issue.";
                }
            }

            return configurationData;
        }

        /// <summary>
        /// Erases the passwords
        /// </summary>
        /// <param name="json"></param>
        /// <param name="passwordPaths"></param>
        /// <returns></returns>
        private string ErasePasswords(JObject json, List<string> passwordPaths)
        {
            // Only the configuration itself is expanded, since there is no second JSON to merge
            // element paths from.
            foreach (var path in ArrayToUniquePaths(passwordPaths, json, null))
            {
                var pathAccessor = json.SelectToken(path);
                // Empty or missing passwords stay as they are, so the editor can tell an unset
                // password from a set one.
                if (pathAccessor != null && !String.IsNullOrEmpty(pathAccessor.Value<string>()))
                {
                    pathAccessor.Replace(PasswordDisplayValue);
                }
            }

            return json.ToString();
        }
        #endregion List fetching magic

        #region Security logics
        /// <summary>
        /// Gets security attributes by comparing to PathContainer.
        /// First tries to get the result from cached data. Then does the calculations. Result is cached afterwards.
        /// </summary>
        /// <returns>Security attributes from the service configuration type</returns>
        private PathContainer GetSecurityAttributeJsonPaths()
        {
            // The result depends only on TConfig, so it is computed once per service instance and
            // reused.
            if (cachedSecurityJsonPathsByType.ContainsKey(typeof(TConfig)))
            {
                return cachedSecurityJsonPathsByType[typeof(TConfig)];
            }

            var pathContainer = new PathContainer();

            // Types visited on the current recursion path.
            var recursiveTree = new List<Type>();
            // Starts at the root with an empty path; each property adds a segment such as
            // ['name'].
            GetSecurityAttributeJsonPathsImpl(typeof(TConfig), ref pathContainer, "", recursiveTree);

            // Cache the result.
            cachedSecurityJsonPathsByType[typeof(TConfig)] = pathContainer;

            return pathContainer;
        }

        /// <summary>
        /// Gets security attributes by comparing to PathContainer.
        /// </summary>
        /// <param name="objType">Object to inspect.</param>
        /// <param name="path">JSON path presentation for current property iteration.</param>
        /// <param name="recursiveTree">List of Types, containing the recursive relationship path.</param>
        /// <param name="parentSecurity">Security settings inherited from the parent property.</param>
        private void GetSecurityAttributeJsonPathsImpl(
            Type objType,
            ref PathContainer pathContainer,
            string path,
            List<Type> recursiveTree,
            SecurityAttribute parentSecurity = null)
        {
            // Non-public properties are included because DataMember can expose them to
            // serialization.
            var binding = BindingFlags.Instance
                | BindingFlags.Public
                | BindingFlags.NonPublic;

            foreach (var prop in objType.GetProperties(binding))
            {
                var dataMember = prop.GetCustomAttribute(typeof(DataMemberAttribute), true) as DataMemberAttribute;
                // Only properties that actually appear in the serialized JSON get a path.
                if (dataMember != null
                    && prop.GetCustomAttributes(typeof(MFSkipAttribute), true).Length == 0
                    && prop.GetCustomAttributes(typeof(IgnoreDataMemberAttribute), true).Length == 0)
                {
                    // The JSON name follows the DataMember name when one is given, matching what
                    // the serializer writes.
                    var jsonName = String.IsNullOrEmpty(dataMember.Name) ? prop.Name : dataMember.Name;
                    // Example: path "['a']" and property "b" give "['a']['b']".
                    var currentPath = (String.IsNullOrEmpty(path) ? "" : path) + "['" + jsonName + "']";

                    // Safety check for the security attribute inheritance with SecurityAttribute pointer.
                    var security = prop.GetCustomAttribute(typeof(SecurityAttribute), true) as SecurityAttribute ?? parentSecurity ?? new SecurityAttribute();
                    
                    // Both checks run independently, so one property can be both restricted and a
                    // password.
                    if (security.ChangeBy == UserLevel.UserLevelSysAdmin)
                    {
                        pathContainer.SysAdminPaths.Add(currentPath);
                    }
                    if (security.IsPassword)
                    {
                        pathContainer.PasswordPaths.Add(currentPath);
                    }

                    // Handle checks including recursion end.
                    var subType = prop.PropertyType;
                    // Strings implement IEnumerable<char> and would otherwise be treated as
                    // collections, so these leaf types stop the recursion.
                    if (subType == typeof(string)
                        || subType == typeof(MFIdentifier)
                        || subType == typeof(TypedValueJA))
                    {
                        continue;
                    }

                    // Limit recursion: more than 10 occurrences of the same type in the tree -> do not recurse.
                    var genericIEnumerablesByType = GetGenericIEnumerables(subType);
                    if (genericIEnumerablesByType.Any())
                    {
                        // For a collection the element type is inspected instead; for a dictionary
                        // this is the key-value pair type.
                        subType = genericIEnumerablesByType.FirstOrDefault();
                    }

                    var newTree = new List<Type>(recursiveTree);
                    newTree.Add(subType);
                    // Self-referencing types would recurse forever; the eleventh occurrence of a
                    // type on one branch stops descent.
                    if (newTree.Count(t => t == subType) > 10)
                    {
                        continue;
                    }

                    // Element is within an array so we need to include the array marker in the currentPath.
                    if (genericIEnumerablesByType.Any())
                    {
                        // Example: "['items']" becomes "['items'][*]" before the element's
                        // properties are appended.
                        currentPath += ArrayMarker;
                    }

                    // The parent's security is passed down so children of a protected property
                    // inherit its settings unless they declare their own.
                    GetSecurityAttributeJsonPathsImpl(subType, ref pathContainer, currentPath, newTree, security);
                }
            }
        }

        /// <summary>
        /// Gets generic IEnumerable type instances from the given type.
        /// </summary>
        /// <param name="type">Type to check.</param>
        /// <returns>Collection of types.</returns>
        private IEnumerable<Type> GetGenericIEnumerables(Type type)
        {
            // Returns the element type of each IEnumerable<T> the type implements; empty for
            // non-collections.
            return type.GetInterfaces().Where(t => t.IsGenericType
                        && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                        .Select(t => t.GetGenericArguments()[0]);
        }

        /// <summary>
        /// Validates configuration syntax.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <param name="instance">Instance to validate.</param>
        /// <param name="inputs">Inputs for method.</param>
        public virtual void ValidateConfigurationSyntaxExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            // Throws if the input has no "text" key.
            var input = inputs["text"] as string;

            ConfigurationManager.ValidateConfigurationSyntax<TConfig>(this, input);
        }

        /// <summary>
        /// Validates configuration contents.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <param name="instance">Instance to validate.</param>
        /// <param name="inputs">Inputs for method.</param>
        /// <returns></returns>
        public virtual string ValidateConfigurationExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            TConfig newConfiguration = null;
            List<ValidationFinding> validationFindings = null;
            try
            {
                // Create new configuration from input text.
                if (inputs.ContainsKey("text"))
                {
                    var input = inputs["text"] as string;
                    // With text present the submitted draft is validated; without it the stored
                    // configuration is.
                    newConfiguration = ConfigurationManager.LoadConfigurationFromData<TConfig>(this, input);
                }
                else
                {
                    newConfiguration = ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, instance);
                }
            }
            catch (Exception e)
            {
                // A load or parse failure is reported as a single error finding instead of an
                // exception.
                validationFindings = new List<ValidationFinding> { new ValidationFinding(ValidationFindingType.Error, instance, e.Message) };
            }
            if (newConfiguration != null)
            {
                // Runs only when loading succeeded; otherwise the error finding from the catch is
                // returned.
                validationFindings = ValidateConfiguration(operationContext, instance, newConfiguration);
            }

            return ConfigurationManager.SerializeObject(this, validationFindings);
        }

        /// <summary>
        /// Validate given configuration but accept an invalid service name to be overriden.
        /// </summary>
        /// <param name="operationContext">Current context.</param>
        /// <param name="instance">Instance to validate.</param>
        /// <param name="configuration">Deserialized configuration contents.</param>
        /// <returns>Validation results</returns>
        public virtual List<ValidationFinding> ValidateConfiguration(IOperationContext operationContext,
            string instance,
            TConfig configuration)
        {
            // Findings are labelled with the display name when one exists, falling back to the
            // instance ID.
            var overridableInstanceName = GetDisplayName(operationContext, instance, acceptsCachedName: true);

            // Run the configurations validation first. If the overridable instance name is null or an empty string,
            // use the instance id instead.
            var validationList = ConfigurationManager.ValidateAndResolveConfiguration(
                this,
                string.IsNullOrEmpty(overridableInstanceName)
                ? instance
                : overridableInstanceName,
                configuration)?.ToList();

            // Then run the custom validation.
            var customValidationList = RunCustomValidation(operationContext, instance, configuration);

            // Lastly combine results.
            var result = new List<ValidationFinding>();
            // Framework findings come before custom ones in the result; either list may be null.
            if (validationList != null)
                result.AddRange(validationList);
            if (customValidationList != null)
                result.AddRange(customValidationList);

            return result;
        }

        /// <summary>
        /// Runs the service specific validation for the configuration.
        /// </summary>
        /// <param name="operationContext">Current context.</param>
        /// <param name="instance">Instance to validate.</param>
        /// <param name="newConfiguration">Deserialized configuration contents.</param>
        /// <returns>Validation results</returns>
        public virtual IEnumerable<ValidationFinding> RunCustomValidation(IOperationContext operationContext, string instance, TConfig newConfiguration)
        {
            // Default adds no findings; override to add service-specific checks.
            yield break;
        }

        /// <summary>
        /// Saves given configuration to the database.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <param name="instance">Instance to validate.</param>
        /// <param name="inputs">Inputs for method.</param>
        /// <returns></returns>
        public virtual string SaveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            // Throws if the input has no "text" key.
            var input = inputs["text"] as string;

            // Handle security logics for passwords and for sensitive data.
            var oldJson = ConfigurationManager.LoadConfigurationData<JObject>(operationContext, this, instance);

            JObject oldJsonAsObject;
            try
            {
                // A missing or unparsable stored configuration is treated as empty, so all
                // submitted values count as new.
                oldJsonAsObject = JsonConvert.DeserializeObject<JObject>(oldJson, new JsonSerializerSettings() { DateParseHandling = DateParseHandling.None }) ?? new JObject();
            }
            catch (Exception)
            {
                oldJsonAsObject = new JObject();
            }

            var securityPathContainer = GetSecurityAttributeJsonPaths();
            
            // Without any protected paths the submitted text is saved exactly as received.
            if (securityPathContainer.PasswordPaths.Any() || securityPathContainer.SysAdminPaths.Any())
            {
                var newJson = ConfigurationManager.LoadConfigurationFromData<JObject>(this, input);

                // The submitted text is replaced by the checked JSON, so masked passwords are
                // restored before saving.
                input = SecurityCheckForSaving(operationContext, oldJsonAsObject, ref newJson, securityPathContainer);
            }

            // Save the configuration data after security checks.
            ConfigurationManager.SaveConfigurationData(operationContext, this, instance, input);

            // An empty response tells the editor the save succeeded; failures surface as
            // exceptions.
            return ConfigurationManager.SerializeObject(this, new ConfigurationDomainCommandResponse());
        }
        
        /// <summary>
        /// Extension method to notify application of save and it's complete. The application can then setup
        /// asynchronous operations safely.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="instance"></param>
        /// <param name="inputs"></param>
        /// <returns></returns>
        public virtual string OnSaveConfigurationExecutedExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            // Default only acknowledges the notification; override to start follow-up work after
            // saving.
            return ConfigurationManager.SerializeObject(this, new ConfigurationDomainCommandResponse());
        }

        /// <summary>
        /// Security logics which sets property replacements after serialization.
        /// </summary>
        /// <param name="oldJson">Old configuration as JSON string.</param>
        /// <param name="newJson">New configuration as JSON string.</param>
        /// <param name="pathContainer">PathContainer with lists for different security settings.</param>
        /// <returns></returns>
        private string SecurityCheckForSaving(IOperationContext operationContext, JObject oldJson, ref JObject newJson, PathContainer pathContainer)
        {
            // Security check for the current vault user for passwords to prevent bypass of the security logic
            // because the JSON is parsed in the client side by JavaScript which is not secure enough.
            UserLevel userLevel = ResolveUserLevel(operationContext);

            // Password check.
            var passwordPaths = ArrayToUniquePaths(pathContainer.PasswordPaths, oldJson, newJson);
            // Paths cover array elements from both the old and new JSON, so added and removed
            // elements are both considered.
            foreach (var path in passwordPaths)
            {
                var newValue = newJson.SelectToken(path);
                var oldValue = oldJson.SelectToken(path);

                // Compare only values that exist in both configurations.
                if (newValue != null && oldValue != null)
                {
                    var newString = newValue.Value<string>();
                    // An unchanged value needs no handling; this also covers a masked value that
                    // equals the stored one.
                    if (newString != oldValue.Value<string>())
                    {
                        // Password reset.
                        if (newString == "<reset>")
                        {
                            // The literal "<reset>" clears a password; masked or empty input can
                            // never clear it.
                            newValue.Replace(string.Empty);
                        }
                        else if (string.IsNullOrEmpty(newString) || newString == PasswordDisplayValue)
                        {
                            // Keep the old password when the value is empty or masked.
                            newValue.Replace(oldValue);
                        }
                    }
                }
            }

            // Sys admins skip this check entirely; advanced and normal users may not change
            // restricted values.
            if ((int)userLevel < (int)UserLevel.UserLevelSysAdmin)
            {
                // Restricted settings check.
                var restrictedPaths = ArrayToUniquePaths(pathContainer.SysAdminPaths, oldJson, newJson);
                
                foreach (var path in restrictedPaths)
                {
                    // Values are compared as text, so a value present on only one side also counts
                    // as a change.
                    var newValue = newJson.SelectToken(path)?.ToString();
                    var oldValue = oldJson.SelectToken(path)?.ToString();

                    if (newValue != oldValue)
                    {
                        // Form path without indexes []
                        var formedPath = Regex.Replace(path, @"\[[^'][^\]]+[^']\]", "[]");
                        // Replace '<anything>' with .<anything>
                        formedPath = Regex.Replace(formedPath, @"\['(.*?)'\]", ".$1");

                        // A root property would otherwise start with a dot, e.g. ".setting"
                        // becomes "setting".
                        if (formedPath.IndexOf('.') == 0)
                        {
                            formedPath = formedPath.Substring(1);
                        }

                        // One unauthorized change aborts the whole save; nothing is written.
                        throw new Exception($"You must be a system administrator to change the value of the \"{formedPath}\" setting.");
                    }
                }
            }

            // Saved compact, without indentation.
            return newJson.ToString(Formatting.None);
        }

        /// <summary>
        /// Resolves user's role in the vault.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <returns></returns>
        private UserLevel ResolveUserLevel(IOperationContext operationContext)
        {
            // The role is resolved on the server from the transaction vault, not from anything the
            // client sends.
            var vault = operationContext.TransactionVault;

            // Since the permanent vault connection is fixed to user ID 0, skip the VaultAccess check.
            // Package launcher and scripting use -104.
            if (vault.CurrentLoggedInUserID == 0
                || vault.CurrentLoggedInUserID == -102
                || vault.CurrentLoggedInUserID == -104)
            {
                // These built-in identities have no login account to inspect, so they are treated
                // as system administrators.
                return UserLevel.UserLevelSysAdmin;
            }

            var loginAccount = vault.UserOperations.GetLoginAccountOfUser(vault.CurrentLoggedInUserID);
            if (loginAccount.ServerRoles.HasFlag(MFLoginServerRole.MFLoginServerRoleSystemAdministrator))
            {
                return UserLevel.UserLevelSysAdmin;
            }

            var userAccount = vault.UserOperations.GetUserAccount(vault.CurrentLoggedInUserID);
            if (userAccount.VaultRoles.HasFlag(MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl))
            {
                // Full control of the vault maps to the advanced level, which is still below
                // system administrator.
                return UserLevel.UserLevelAdvanced;
            }

            // All other roles go to normal level.
            return UserLevel.UserLevelNormal;
        }

        /// <summary>
        /// Extends the array JSON paths into unique paths using <see cref="PathToUnique(string, JObject, Dictionary{string, List{string}})"/>.
        /// </summary>
        /// <param name="sourcePaths">Paths to extend.</param>
        /// <param name="oldJson">Old JSON to check the array markers for uniques.</param>
        /// <param name="newJson">New JSON to check the array markers for uniques.</param>
        /// <returns></returns>
        private IEnumerable<string> ArrayToUniquePaths(List<string> sourcePaths, JObject oldJson, JObject newJson)
        {
            // Union removes duplicates, so an element present in both JSONs yields one path.
            var uniquePaths = new List<string>();
            var uniquePathCacheOld = new Dictionary<string, List<string>>();
            var uniquePathCacheNew = new Dictionary<string, List<string>>();

            foreach (var path in sourcePaths)
            {
                // Only iterate old JSON if it's provided.
                if (oldJson != null)
                {
                    // Caches are kept per JSON, since the same prefix resolves to different
                    // elements in each document.
                    uniquePaths = uniquePaths.Union(PathToUnique(path, oldJson, uniquePathCacheOld)).ToList();
                }

                if (newJson != null)
                {
                    uniquePaths = uniquePaths.Union(PathToUnique(path, newJson, uniquePathCacheNew)).ToList();
                }
            }

            return uniquePaths;
        }

        /// <summary>
        /// Handles a single JSON path by splitting the path containing array markers, 
        /// finding the unique IDs for the elements in the arrays and then recursively
        /// returning paths until no array markers are left.
        /// </summary>
        /// <param name="propertyPath">Path to handle.</param>
        /// <param name="json">JSON containing the properties.</param>
        /// <param name="valueCache">Cache for already accessed values.</param>
        /// <returns>Unique paths from the arrays that contain array markers.</returns>
        private IEnumerable<string> PathToUnique(string propertyPath, JObject json, Dictionary<string, List<string>> valueCache)
        {
            var arrayIndex = propertyPath.IndexOf(ArrayMarker);
            
            // No marker left: the path is complete and selectable as is.
            if (arrayIndex < 0)
            {
                // Last recursion, array marker not found.
                yield return propertyPath;
            }
            else
            {
                var instanceObjectPath = propertyPath.Substring(0, arrayIndex);
                
                // A prefix already expanded reuses its element paths, so shared arrays are queried
                // once per JSON.
                if (valueCache.ContainsKey(instanceObjectPath))
                {
                    foreach (var cachedPath in valueCache[instanceObjectPath])
                    {
                        var tempPath = cachedPath + propertyPath.Substring(arrayIndex + ArrayMarker.Length);
                        foreach (var path in PathToUnique(tempPath, json, valueCache))
                        {
                            yield return path;
                        }
                    }
                }
                else
                {
                    // Registered before the loop so nested expansions of the same prefix hit the
                    // cache.
                    valueCache.Add(instanceObjectPath, new List<string>());

                    // Check unique value "arrayElementGuid" first.
                    var instances = json.SelectTokens(instanceObjectPath + ArrayMarker)
                        .Where(t => t.HasValues);

                    // Only non-empty elements are expanded; a non-object element would fail this
                    // cast.
                    foreach (JObject instance in instances)
                    {
                        // Give the possibility to create new elements and then add filtering for that GUIDs won't
                        // crash the application.
                        var uniqueValue = instance.SelectToken("arrayElementGuid");
                        if (uniqueValue == null)
                        {
                            // Elements without an ID get one written into the JSON, so they can be
                            // matched by GUID instead of by index.
                            instance.Add("arrayElementGuid", Guid.NewGuid().ToString());
                            uniqueValue = instance.SelectToken("arrayElementGuid");
                        }

                        // Example: "['items']" becomes
                        // "['items'][?(@.arrayElementGuid=='<guid>')]", which selects the same
                        // element in both JSONs even if the order changed.
                        var instancePath = instanceObjectPath + $"[?(@.{"arrayElementGuid"}=='{uniqueValue.Value<string>()}')]";
                        // Do not replace the cache because it will break the logics entirely. Added elements must be kept.
                        valueCache[instanceObjectPath].Add(instancePath);

                        var tempPath = instancePath + propertyPath.Substring(arrayIndex + ArrayMarker.Length);
                        foreach (var path in PathToUnique(tempPath, json, valueCache))
                        {
                            yield return path;
                        }
                    }
                }
            }
        }
        #endregion Security logics

        #region Terms
        /// <summary>
        /// Implementation for getting supported terms.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <param name="instance">Instance to get terms for.</param>
        /// <param name="inputs">Inputs for method.</param>
        public virtual string GetTermsExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            // Both keys must be present; the flags arrive as a serialized string.
            var baseTerm = inputs["baseTerm"] as string;
            var serializedTermRelationFlags = inputs["termRelationFlags"] as string;
            var termRelationFlags = ConfigurationManager.DeserializeObject<TermRelationFlags>(this, serializedTermRelationFlags);

            // A null result from an override is returned as an empty list.
            var supportedList = GetSupportedTerms(operationContext, instance, baseTerm, termRelationFlags) ?? new List<Term>();

            return ConfigurationManager.SerializeObject(this, supportedList);
        }
        #endregion Terms

        #region Dashboard
        /// <summary>
        /// Implementation for getting the dashboard content.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <param name="instance">Instance to get terms for.</param>
        /// <param name="inputs">Inputs for method.</param>
        /// <returns></returns>
        public virtual string GetDashboardExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            // The dashboard is returned as the raw string, not serialized again.
            return GetDashboardContent(operationContext, instance);
        }

        /// <summary>
        /// Alternative way for getting the dashboard content.
        /// </summary>
        /// <remarks>
        /// Uses DashboardContentForService.Get wrapper for compressing dashboard content before returning it.
        /// </remarks>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <param name="instance">Instance to get terms for.</param>
        /// <returns></returns>
        public virtual string GetDashboardContent(IOperationContext operationContext, string instance)
        {
            // Default is an empty dashboard.
            return "";
        }
        #endregion Dashboard

        #region Terms
        /// <summary>
        /// Gets the supported term tree as a flat list.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <param name="instance">Configuration instance</param>
        /// <param name="baseTerm">Term which other available terms will be relative to or empty string to bypass restriction.</param>
        /// <param name="relationFlags">Relation descriptors for the derived terms.</param>
        /// <returns>All available terms.</returns>
        public virtual
        List<Term> GetSupportedTerms(IOperationContext operationContext,
        string instance,
        string baseTerm,
        TermRelationFlags relationFlags)
        {
            var supportedList = new List<Term>();
            // Terminology lookup is delegated to the server; a null result yields an empty list.
            var terms = this.ApplicationContext.ServerAccess.Terminology.GetTerms(operationContext, this, instance, baseTerm, relationFlags);
            if (terms != null)
            {
                supportedList.AddRange(terms);
            }

            return supportedList;
        }
        #endregion Terms

        #region Status summary

        /// <summary>
        /// Delegates the extension method call to the service or the sub-instance, depending on if the instance is specified.
        /// </summary>
        public virtual
        string GetStatusSummaryImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            DomainStatusSummary summary;
            // An empty instance asks for the service's own status rather than a sub-domain's.
            if (String.IsNullOrEmpty(instance))
            {
                summary = this.GetServiceStatus(operationContext);
            }
            else
            {
                summary = this.GetServiceSubDomainStatus(operationContext, instance);
            }

            return this.ConfigurationManager.SerializeObject(this, summary);
        }

        /// <summary>
        /// Delegates the extension method call to the service or the sub-instance, depending on if the instance is specified.
        /// </summary>
        public virtual
        string GetDomainImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            ConfigurationDomain domain;

            if (String.IsNullOrEmpty(instance))
            {
                // Sub-domain capabilities are passed for the service domain too, so the two behave
                // alike here.
                domain = this.CreateConfigurationDomain(
                    serviceCapabilities: this.GetServiceSubDomainCapabilities());
            }
            else
            {
                domain = this.CreateConfigurationSubDomain(
                    operationContext,
                    instance,
                    subDomainCapabilities: this.GetServiceSubDomainCapabilities());
            }

            return this.ConfigurationManager.SerializeObject(this, domain);
        }

        /// <summary>
        /// Gets the status summary of the service itself.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <returns>Status summary of the service.</returns>
        public virtual DomainStatusSummary GetServiceStatus(IOperationContext operationContext)
        {
            return new DomainStatusSummary();
        }

        /// <summary>
        /// Gets the status summary of a sub-instance of the service.
        /// </summary>
        /// <param name="operationContext">Context where the operation is done.</param>
        /// <param name="instance">Instance to get the status for.</param>
        /// <returns>Status summary of the sub-instance.</returns>
        public virtual DomainStatusSummary GetServiceSubDomainStatus(IOperationContext operationContext, string instance)
        {
            return new DomainStatusSummary();
        }
        #endregion Status summary

        #region Diagnostics
        /// <summary>
        /// Gets the Application Diagnostics domain as a serialized configuration domain object
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="instance"></param>
        /// <param name="inputs"></param>
        /// <returns></returns>
        protected virtual string ShowDiagnosticsImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            // Invoke a directive to activate the UI for the details of the error
            var directive = new ConfigurationDomainCommandResponse();

            // Assumes diagnostics are configured; this method is reached only through the
            // ShowDiagnostics command.
            var domain = VaultApplication.Diagnostics.GetUiDomainDefinition(operationContext);
            // The diagnostics domain is attached under the service's editor namespace.
            directive.Directives.Add(new AddDomain() {
                Domain = domain,
                ParentDomainId = ConfigurationDomain.BuiltInDomainIds.FromNamespace(ConfigurationEditorNamespace)
            });

            // Remove the existing 'ShowDiagnostics' command
            directive.Directives.Add(new UpdateCommands()
            {
                Commands = GetServiceCommands(operationContext)
                .Where(p => p.ID != ConfigurationMethods.ShowDiagnostics)
                .ToList()
            });

            return this.ConfigurationManager.SerializeObject(this, directive);
        }
        #endregion Diagnostics
    }
}
