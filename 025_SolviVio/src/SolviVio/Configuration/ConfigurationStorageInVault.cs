using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Represents configuration storage in vault; similar to a ConfigurationStoragePersistent
    /// except does not interact with disk.
    /// </summary>
    public class ConfigurationStorageInVault
        : IConfigurationStorage
    {
        /// <summary>
        /// How should the namespace and the key be combined as the configuration ID?
        /// </summary>
        public enum ConfigurationIDCombiningMode
        {
            /// <summary>
            /// Config namespace is used as the ID.
            /// </summary>
            ConfigNamespaceAsID,
            /// <summary>
            /// Config key is used as the ID.
            /// </summary>
            ConfigKeyAsID,
            /// <summary>
            /// Namespace and key are combined.
            /// </summary>
            ConfigNamespaceAndConfigKeyCombinedAsID,
            // Other names callers use for the members above.
            Combine = ConfigNamespaceAndConfigKeyCombinedAsID,
            NamespaceWithDots = ConfigNamespaceAndConfigKeyCombinedAsID
        }

        /// <summary>
        /// Fallback storage for reading configuration. When not-null, this will be used to find the configuration data if
        /// it cannot be found in the primary <see cref="storageLocation" />.
        /// </summary>
        /// <remarks>This is ignored when saving configuration.</remarks>
        protected MFNamedValueType? fallbackStorageLocation;

        /// <summary>
        /// How should the namespace and key be combined into a single ID?
        /// </summary>
        protected ConfigurationIDCombiningMode mode = ConfigurationIDCombiningMode.ConfigNamespaceAndConfigKeyCombinedAsID;

        /// <summary>
        /// The named value store to use.
        /// </summary>
        protected MFNamedValueType storageLocation = MFNamedValueType.MFConfigurationValue;

        /// <summary>
        /// A constructor that initializes storage location.
        /// </summary>
        /// <param name="primaryLocation">The Named Value Storage location, e.g. MFConfigurationValue.</param>
        /// <param name="fallbackLocation">The Named Value Storage location to read from when the primary one is empty.</param>
        /// <param name="mode">How should the namespace and key be combined into a single ID?</param>
        public ConfigurationStorageInVault(
            MFNamedValueType primaryLocation = MFNamedValueType.MFConfigurationValue,
            MFNamedValueType? fallbackLocation = null,
            ConfigurationIDCombiningMode mode = ConfigurationIDCombiningMode.ConfigNamespaceAndConfigKeyCombinedAsID)
        {
            this.mode = mode;
            this.storageLocation = primaryLocation;
            this.fallbackStorageLocation = fallbackLocation;
        }

        #region IConfigurationStorageBasic methods

        /// <summary>
        /// Reads configuration data, if available.
        /// </summary>
        /// <param name="vault">The vault to read from.</param>
        /// <param name="configNamespace">Namespace.</param>
        /// <param name="configKey">Key.</param>
        /// <param name="data">Configuration data; empty when none was found.</param>
        /// <returns>True when data was found, false otherwise.</returns>
        public virtual bool ReadConfigurationData(Vault vault, string configNamespace, string configKey, out string data)
        {
            // Initialize.
            data = null;

            // Get all named values.
            var namedValues = vault.NamedValueStorageOperations.GetNamedValues(this.storageLocation, configNamespace);
            // Fallback is consulted only when the primary namespace holds no names at all; a
            // primary namespace holding other keys but not this one never falls back.
            if (namedValues.Names.Count == 0 && this.fallbackStorageLocation.HasValue)
            {
                // There were no named values in the primary storage location and a fallback storage location is
                // available, so read from that instead. This allows us to have different behaviour depending on
                // whether the configuration is stored at vault or vault application level for example - the config
                // will be read from the vault application scope but updated on the vault scope if available.
                namedValues = vault.NamedValueStorageOperations.GetNamedValues(this.fallbackStorageLocation.Value, configNamespace);
            }

            // Do we have the value?
            if (namedValues.Contains(configKey))
            {
                // Get the value.
                data = namedValues[configKey] as string;
                // A stored value that is not a string counts as not found.
                return (null != data);
            }

            // No!
            return false;
        }

        /// <summary>
        /// Reads configuration data, if available.
        /// </summary>
        /// <param name="vault">The vault to read from.</param>
        /// <param name="configNamespace">Namespace.</param>
        /// <param name="configKey">Key.</param>
        /// <returns>Configuration data, or empty string when not found.</returns>
        public virtual string ReadConfigurationData(Vault vault, string configNamespace, string configKey = "configuration")
        {
            // Get the value.
            string value = string.Empty;

            // Read value.
            if (this.ReadConfigurationData(vault, configNamespace, configKey, out value))
            {
                return value;
            }

            // Fallback to an empty string.
            return string.Empty;
        }

        /// <summary>
        /// Reads existing values first so other keys in the namespace survive the write; when the
        /// primary is empty, fallback values are copied and then written to the primary location,
        /// never to the fallback.
        /// </summary>
        public virtual void SaveConfigurationData(Vault vault, string configNamespace, string data, string configKey = "configuration")
        {
            // Get all named values.
            var namedValues = vault.NamedValueStorageOperations.GetNamedValues(this.storageLocation, configNamespace);
            if (namedValues.Names.Count == 0 && this.fallbackStorageLocation.HasValue)
            {
                // There were no named values in the primary storage location and a fallback storage location is
                // available, so read from that instead. Whilst we do this read, eventually the data will be stored
                // in the primary storage location.
                namedValues = vault.NamedValueStorageOperations.GetNamedValues(this.fallbackStorageLocation.Value, configNamespace);
            }

            // Set the value.
            namedValues[configKey] = data;

            // Save the named values.
            vault.NamedValueStorageOperations.SetNamedValues(this.storageLocation, configNamespace, namedValues);
        }

        #endregion

        #region IConfigurationStorageTyped methods

        /// <summary>
        /// Load the configuration.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <returns>The vault application configuration if it exists, and <c>null</c> otherwise.</returns>
        public virtual T Load<T>(Vault vault, string configNamespace, string configKey = "configuration")
            where T : class, new()
        {
            // Throws ApplicationException rather than returning null when the value is missing,
            // blank, unparsable or deserializes to null.
            return (T)LoadStoredConfiguration(vault, configNamespace, configKey, typeof(T), (configurationData) => Deserialize<T>(configurationData));
        }

        /// <summary>
        /// Load the configuration.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <returns>The vault application configuration if it exists, and <c>null</c> otherwise.</returns>
        public virtual object Load(Vault vault, Type configType, string configNamespace, string configKey = "configuration")
        {
            return LoadStoredConfiguration(vault, configNamespace, configKey, configType, (configurationData) => Deserialize(configType, configurationData));
        }

        private object LoadStoredConfiguration(Vault vault, string configNamespace, string configKey, Type configType, Func<string, object> deserialize)
        {
            // Get the DPVs.
            string xmlString = ReadConfigurationData(vault, configNamespace, configKey);

            // Is it null?
            if (String.IsNullOrWhiteSpace(xmlString))
            {
                // We couldn't find it.
                ReadConfigurationData(vault, configNamespace, configKey, out var value);
                // The second read only distinguishes a missing key (value null) from one holding
                // blank text, so the right message is shown.
                throw CreateLoadException(
                    value is null ? Resources.TextResources.ConfigurationNotFoundInNamedValueStorage : Resources.TextResources.ConfigurationEmptyInNamedValueStorage,
                    configNamespace,
                    configKey);
            }

            // Attempt to load the configuration.
            object deserializedConfiguration;
            try
            {
                deserializedConfiguration = deserialize(xmlString);
            }
            catch (Exception ex)
            {
                // The parse message gets the type name and the innermost exception message as
                // extra format arguments after key, namespace and location.
                throw CreateLoadException(
                    Resources.TextResources.ConfigurationParsingFailedInNamedValueStorage,
                    configNamespace,
                    configKey,
                    ex,
                    configType.Name,
                    ex.GetBaseException().Message);
            }

            // Json "null" text deserializes to null without throwing, so it is caught separately
            // here.
            if (deserializedConfiguration == null)
            {
                throw CreateLoadException(
                    Resources.TextResources.ConfigurationNullInNamedValueStorage,
                    configNamespace,
                    configKey);
            }

            // Identifier configurations are different.
            if (deserializedConfiguration is IConfiguration)
            {
                ((IConfiguration)deserializedConfiguration).ConfigurationId = GetConfigurationID(configNamespace, configKey);
            }

            // And we're done.
            return deserializedConfiguration;
        }

        /// <summary>
        /// Format arguments are always {0}=key, {1}=namespace, {2}=location text, then any extra
        /// arguments from {3} on; resource strings must follow that order.
        /// </summary>
        private ApplicationException CreateLoadException(string format, string configNamespace, string configKey, Exception innerException = null, params object[] extraArgs)
        {
            var storageLocation = this.fallbackStorageLocation is null
                ? string.Format(Resources.TextResources.NamedValueStorageLocation, this.storageLocation)
                : string.Format(Resources.TextResources.NamedValueStorageLocationWithFallback, this.storageLocation, this.fallbackStorageLocation.Value);

            var args = new List<object> { configKey, configNamespace, storageLocation };
            args.AddRange(extraArgs);
            return new ApplicationException(string.Format(format, args.ToArray()), innerException);
        }

        /// <summary>
        /// Load the configuration into the specified object.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="vault">The vault.</param>
        /// <param name="configuration">The instance.</param>
        public virtual void Populate<T>(Vault vault, T configuration, string configNamespace, string configKey = "configuration") where T : class
        {
            // Check the input parameters.
            if (null == configuration)
            {
                // Populate needs an existing instance to fill; unlike Load it throws
                // KeyNotFoundException when the key is absent or the stored value is not a string.
                throw new ArgumentNullException("configuration");
            }

            // Get the data.
            string configData;
            if (!this.ReadConfigurationData(vault, configNamespace, configKey, out configData))
            {
                // Issue!
                var customKeyNotFoundException = $"{configNamespace}.{configKey}";
                throw new System.Collections.Generic.KeyNotFoundException(
                    string.Format(Resources.TextResources.KeyMissingFromNamedValueStorage, customKeyNotFoundException));
            }

            // Populate.
            this.Deserialize<T>(configData, configuration);
        }

        /// <summary>
        /// Deserialize a configuration from a string
        /// </summary>
        /// <typeparam name="T">The type to deserialize to.</typeparam>
        /// <param name="configurationData">Configuration data as a string, typically serialized to XML</param>
        public virtual T Deserialize<T>(string configurationData)
            where T : class, new()
        {
            // Initialize the configuration instance.
            var instance = default(T);

            // Deserialize.
            var xmlString = configurationData;
            try
            {
                // Remove all comments.
                xmlString = System.Text.RegularExpressions.Regex.Replace(xmlString, @"^(\s*)//.*$", "$1", System.Text.RegularExpressions.RegexOptions.Multiline);

                // Filled by the value providers as members are set, so it lists exactly the
                // members present in the JSON, per owning object.
                var definedMembers = new HashSet<Tuple<Object, MemberInfo>>();
                // DateParseHandling.None keeps date-like strings as text so string members receive
                // them unchanged.
                instance = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(xmlString,
                    new JsonSerializerSettings
                    {
                        ContractResolver = new ValidatingContractResolver(ref definedMembers),
                        DateParseHandling = DateParseHandling.None
                    });

                // Did we manage to parse the JSON?
                if (instance is IConfigurationValidityMask configMask)
                {
                    // Mark members that were defined.
                    foreach (var entry in definedMembers)
                    {
                        // Marking happens only after the whole parse succeeds; a failed parse
                        // marks nothing.
                        configMask.MarkMemberDefined(entry.Item1, entry.Item2);
                    }
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException(
                    string.Format(Resources.TextResources.ConfigurationUnserializationFailed, typeof(T).Name),
                    e);
            }

            // Return the configuration.
            return instance;
        }
        /// <summary>
        /// Non-generic twin of Deserialize&lt;T&gt;; keep the two in step when changing comment
        /// stripping or settings.
        /// </summary>
        public virtual object Deserialize(Type configType, string configurationData)
        {
            // Initialize the configuration instance.
            object instance = null;

            // Deserialize.
            var xmlString = configurationData;
            try
            {
                // Remove all comments.
                xmlString = System.Text.RegularExpressions.Regex.Replace(xmlString, @"^(\s*)//.*$", "$1", System.Text.RegularExpressions.RegexOptions.Multiline);

                var definedMembers = new HashSet<Tuple<Object, MemberInfo>>();
                instance = Newtonsoft.Json.JsonConvert.DeserializeObject(xmlString, configType, 
                    new JsonSerializerSettings
                    {
                        ContractResolver = new ValidatingContractResolver(ref definedMembers),
                        DateParseHandling = DateParseHandling.None
                    });

                // Did we manage to parse the JSON?
                if (instance is IConfigurationValidityMask configMask)
                {
                    // Mark members that were defined.
                    foreach (var entry in definedMembers)
                    {
                        configMask.MarkMemberDefined(entry.Item1, entry.Item2);
                    }
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException(
                    string.Format(Resources.TextResources.ConfigurationUnserializationFailed, configType.Name),
                    e);
            }

            // Return the configuration.
            return instance;
        }

        /// <summary>
        /// Deserialize a configuration.
        /// </summary>
        /// <typeparam name="T">The type of the configuration.</typeparam>
        /// <param name="configurationData">The configuration data.</param>
        /// <param name="configuration">The configuration instance.</param>
        public virtual void Deserialize<T>(string configurationData, T configuration) where T : class
        {
            // Check parameters.
            if (null == configuration)
            {
                throw new ArgumentNullException("configuration");
            }

            // Deserialize.
            var xmlString = configurationData;
            try
            {
                // Remove all comments.
                xmlString = System.Text.RegularExpressions.Regex.Replace(xmlString, @"^(\s*)//.*$", "$1", System.Text.RegularExpressions.RegexOptions.Multiline);

                // MFIdentifier values are stored as a bare quoted string, not a JSON object, so
                // they bypass the JSON parser; the raw data is used, so comment stripping has no
                // effect here.
                if (configuration is MFIdentifier)
                {
                    // It is an MFIdentifier.
                    // Special handling for MFIdentifier since it's not out usual VAF serialization format.
                    // Note: the string might contains multi byte Unicode (UTF-16). 
                    // Therefore let the .NET code to handle the String decoding. 
                    // The MFIdentifier class is a managed Interop class of the unmanaged MF MFIdentifier.
                    MFIdentifier mfIdentifier = configuration as MFIdentifier;

                    // Get the contents of the file and remove the surrounding double quotes
                    String contents = configurationData.Trim(new Char[] { '"' });

                    // Set to be the MFIdentifier 
                    mfIdentifier.Set(contents);
                }
                else
                {
                    // Newtonsoft JSON.
                    var definedMembers = new HashSet<Tuple<Object, MemberInfo>>();
                    // Replace makes collections and nested objects in the JSON replace existing
                    // ones instead of being appended to or merged. Unlike the other paths, dates
                    // are parsed with default handling here.
                    Newtonsoft.Json.JsonConvert.PopulateObject(xmlString, configuration, 
                        new JsonSerializerSettings
                        {
                            ContractResolver = new ValidatingContractResolver(ref definedMembers),
                            ObjectCreationHandling = ObjectCreationHandling.Replace
                        });

                    // Did we manage to parse the JSON?
                    if (configuration is IConfigurationValidityMask configMask)
                    {
                        // Mark members that were defined.
                        foreach (var entry in definedMembers)
                        {
                            configMask.MarkMemberDefined(entry.Item1, entry.Item2);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException(
                    string.Format(Resources.TextResources.ConfigurationUnserializationFailed, typeof(T).Name),
                    e);
            }
        }

        /// <summary>
        /// Save the configuration.
        /// </summary>
        /// <typeparam name="T">The type of the configuration.</typeparam>
        /// <param name="vault">The vault.</param>
        /// <param name="configuration">The configuration instance.</param>
        public virtual void Save<T>(Vault vault, T configuration, string configNamespace, string configKey = "configuration") where T : class
        {
            // Serialization does not use the validating resolver, so saving does not update
            // defined-member tracking.
            string xmlString = Serialize<T>(configuration);

            // Update the DPV.
            this.SaveConfigurationData(vault, configNamespace, xmlString, configKey);
        }

        #endregion

        /// <summary>
        /// Serialize the configuration to text.
        /// </summary>
        /// <typeparam name="T">The type of the configuration.</typeparam>
        /// <param name="configuration">The configuration instance.</param>
        /// <returns>The text.</returns>
        public virtual string Serialize<T>(T configuration) where T : class
        {
            // Newtonsoft.Json.
            return Newtonsoft.Json.JsonConvert.SerializeObject(configuration, Formatting.Indented);
        }

        #region Helper methods

        /// <summary>
        /// Gets the configuration ID based on the namespace and key.
        /// </summary>
        /// <param name="configNamespace">Config namespace.</param>
        /// <param name="configKey">Config key.</param>
        /// <returns>ID.</returns>
        protected string GetConfigurationID(string configNamespace, string configKey)
        {
            switch (this.mode)
            {
                case ConfigurationIDCombiningMode.ConfigNamespaceAsID:
                    return configNamespace;
                case ConfigurationIDCombiningMode.ConfigKeyAsID:
                    return configKey;
                // Unknown mode values fall through to the combined form, e.g. namespace "App" and
                // key "configuration" give "App.configuration".
                default:
                case ConfigurationIDCombiningMode.ConfigNamespaceAndConfigKeyCombinedAsID:
                    return configNamespace + "." + configKey;
            }
        }

        #endregion

        /// <summary>
        /// Handles JSON deserialization validation based on nullability - not really a resolver.
        /// </summary>
        protected class ValidatingContractResolver : DefaultContractResolver
        {
            /// <summary>
            /// Shares the caller's set; every value provider created by this resolver adds to the
            /// same instance.
            /// </summary>
            private HashSet<Tuple<Object, MemberInfo>> definedMembers;

            /// <summary>
            /// Resolver constructor.
            /// </summary>
            /// <param name="definedMembers">Reference to the set to which value providers reference (and add) to.</param>
            public ValidatingContractResolver(ref HashSet<Tuple<Object, MemberInfo>> definedMembers)
            {
                this.definedMembers = definedMembers;
            }

            /// <summary>
            /// Every member gets the wrapper, so any member the serializer sets is recorded,
            /// including members of nested objects.
            /// </summary>
            protected override IValueProvider CreateMemberValueProvider(MemberInfo member)
            {
                // Wrap the actual value provider in a new, validatable value provider.
                return new ValidatingValueProvider(base.CreateMemberValueProvider(member), member, ref definedMembers);
            }
        }

        /// <summary>
        /// Handles JSON deserialization validation based on nullability.
        /// </summary>
        protected class ValidatingValueProvider : IValueProvider
        {
            private IValueProvider actualValueProvider = null;
            private MemberInfo memberInfo = null;
            private HashSet<Tuple<Object, MemberInfo>> definedMembers;

            /// <summary>
            /// Validating value provider constructor.
            /// </summary>
            /// <param name="actualValueProvider">Value provider to store and invoke.</param>
            /// <param name="memberInfo">Member info to store.</param>
            /// <param name="definedMembers">Defined members to store.</param>
            public ValidatingValueProvider(
                IValueProvider actualValueProvider,
                MemberInfo memberInfo,
                ref HashSet<Tuple<Object, MemberInfo>> definedMembers)
            {
                this.actualValueProvider = actualValueProvider;
                this.memberInfo = memberInfo;
                this.definedMembers = definedMembers;
            }

            /// <summary>
            /// Get a value: defer to the actual value provider.
            /// </summary>
            /// <remarks><seealso cref="IValueProvider.GetValue(object)" /></remarks>
            /// <param name="target">Target.</param>
            /// <returns>Value.</returns>
            public Object GetValue(Object target)
            {
                return this.actualValueProvider.GetValue(target);
            }

            /// <summary>
            /// Sets the value defer to the actual value provider...
            /// ...BUT FIRST, inspect the nullability of member to check whether it was set in the file.
            /// </summary>
            /// <remarks><seealso cref="IValueProvider.SetValue(object,object)" /></remarks>
            /// <param name="target">Target object.</param>
            /// <param name="value">Value.</param>
            public void SetValue(Object target, Object value)
            {
                // Update defined members.
                this.definedMembers.Add(new Tuple<object, MemberInfo>(target, this.memberInfo));

                // Defer to the actual value provider.
                this.actualValueProvider.SetValue(target, value);
            }
        }
    }
}
