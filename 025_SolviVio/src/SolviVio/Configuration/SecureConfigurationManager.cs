using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;
using SolviVio.Configuration.JsonEditor.ResourceHandling;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Resources;

namespace SolviVio.Configuration 
{
    /// <summary>
    /// Extended processing for a configuration class over another <see cref="ConfigurationStorageInVault{TConfig}"/>
    /// with <see cref="SecurityAttribute"/> support on class members.
    /// </summary>
    /// <typeparam name="TConfig">A configuration storage class that supports <see cref="SecurityAttribute"/>.</typeparam>
    public class SecureConfigurationManager<TConfig> where TConfig : class, new()
    {
        private string @namespace;

        private string key;

        private IConfigurationStorage storage;

        private SecuritySettings<TConfig> security;

        private ResourceManager resourceManager;

        /// <summary>
        /// Storage for configuration data.
        /// </summary>
        public virtual IConfigurationStorage Storage
        {
            get => storage;
            protected set => storage = value;
        }

        /// <summary>
        /// Security settings.
        /// </summary>
        public virtual SecuritySettings<TConfig> Security
        {
            get => security;
            protected set => security = value;
        }

        /// <summary>
        /// Namespace of configuration storage.
        /// </summary>
        public virtual string Namespace 
        {
            get => @namespace;
            set => @namespace = value;
        }

        /// <summary>
        /// A key for identifying the configuration within the given <see cref="Namespace"></see>.
        /// </summary>
        public virtual string Key 
        {
            get => key;
            set => key = value;
        }

        /// <summary>
        /// Management of resources.
        /// </summary>
        public virtual ResourceManager ResourceManager
        {
            get => resourceManager;
            set => resourceManager = value;
        }

        /// <summary>
        /// Initializes a <see cref="SecureConfigurationManager{TConfig}"/>.
        /// </summary>
        /// <param name="ns">The namespace of the configuration storage inside the Vault.</param>
        /// <param name="key">The key of the configuration storage for a given <paramref name="ns" />.</param>
        /// <param name="defaultLevel">The minimum <see cref="SecurityAttribute.UserLevel"/> to access the configuration.</param>
        /// <param name="resourceManager">Manager to obtain resource strings.</param>
        public SecureConfigurationManager
        (
            string ns, string key = "configuration", SecurityAttribute.UserLevel defaultLevel = SecurityAttribute.UserLevel.SystemAdmin, ResourceManager resourceManager = null
        )
          : this ((ConfigurationStorageInVault)null, ns, key, defaultLevel, resourceManager)
        {
        }

        /// <summary>
        /// Initializes a <see cref="SecureConfigurationManager{TConfig}" /> with a given <see cref="ConfigurationStorageInVault" /> as <see cref="Storage"/>.
        /// </summary>
        /// <param name="storageInVault">The storage.</param>
        /// <param name="ns">The namespace of the configuration storage inside the Vault.</param>
        /// <param name="key">The key of the configuration storage for a given <paramref name="ns" />.</param>
        /// <param name="defaultLevel">The minimum <see cref="SecurityAttribute.UserLevel"/> to access the configuration.</param>
        /// <param name="resourceManager">Manager to obtain resource strings.</param>
        public SecureConfigurationManager
        (
            ConfigurationStorageInVault storageInVault, string ns, string key = "configuration", SecurityAttribute.UserLevel defaultLevel = SecurityAttribute.UserLevel.SystemAdmin, ResourceManager resourceManager = null
        )
        {
            // A namespace is required; an empty or blank key falls back to "configuration" instead
            // of failing.
            if(string.IsNullOrWhiteSpace(ns))
                throw new ArgumentNullException(nameof(ns));

            if (string.IsNullOrWhiteSpace(key))
                key = "configuration";

            this.@namespace = ns;
            this.key = key;
            // With no storage given, values are stored as configuration named values, with
            // namespace and key combined into the ID.
            this.storage = storageInVault ?? new ConfigurationStorageInVault
            (
                MFilesAPI.MFNamedValueType.MFConfigurationValue,
                null,
                ConfigurationStorageInVault.ConfigurationIDCombiningMode.ConfigNamespaceAndConfigKeyCombinedAsID
            );
            // defaultLevel is handed to SecuritySettings as the level applied to members.
            this.security = new SecuritySettings<TConfig>(defaultLevel);
            this.resourceManager = resourceManager;
        }

        /// <summary>
        /// Calls <see cref="LoadRedactedText(MFilesAPI.Vault, SecurityAttribute.UserLevel)" /> with values from the <paramref name="context" />.
        /// </summary>
        /// <param name="context">Determines <see cref="IConfigurationRequestContext.Vault"/> to read from and the <see cref="SecurityAttribute.UserLevel"/> to redact for.</param>
        /// <returns><inheritdoc cref="LoadRedactedText(MFilesAPI.Vault, SecurityAttribute.UserLevel)"/></returns>
        public virtual string LoadRedactedText(IConfigurationRequestContext context)
        {
            return this.LoadRedactedText(context.Vault, SecurityAttribute.ResolveUserLevel(context));
        }

        /// <summary>
        /// Reads the configuration text and strips off passwords according to the <paramref name="userLevel" />.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="userLevel"></param>
        /// <returns>The Json configuration text with sanitized passwords.</returns>
        /// <exception cref="UnauthorizedAccessException"><paramref name="userLevel" /> does not have privileges.</exception>
        public virtual string LoadRedactedText(MFilesAPI.Vault vault, SecurityAttribute.UserLevel userLevel)
        {
            var configText = this.LoadText(vault);

            // A missing configuration is treated as an empty object, so redaction still produces
            // valid JSON.
            if (string.IsNullOrWhiteSpace(configText))
                configText = "{}";

            string json_text;
            try
            {
                // Parsing and stripping share one try block, so a failure in either is handled the
                // same way.
                JObject json_config = ParseObject(configText);

                json_text = this.Security.StripPasswords(userLevel, json_config);
            }
            catch(Exception ex)
            {
                // Only a system admin gets the raw stored text back when it cannot be parsed or
                // stripped, so they can repair it; every other level gets an exception and never
                // sees unredacted content.
                if (userLevel != SecurityAttribute.UserLevel.SystemAdmin)
                    throw new Exception("The application has an invalid configuration. Please ask a System Admin to fix it.", ex);
                else
                    json_text = configText;
            }

            return json_text;
        }

        /// <summary>
        /// Calls <see cref="SaveRedactedText(MFilesAPI.Vault, SecurityAttribute.UserLevel, string)"/> with values from the <paramref name="context" /> and parses <paramref name="configuration" />.
        /// </summary>
        /// <param name="context">Determines the <see cref="IConfigurationRequestContext.Vault"/> to write to and the <see cref="SecurityAttribute.UserLevel"/> to redact for.</param>
        /// <param name="configuration">The new configuration which may contain <see cref="SecurityAttribute.OmittedPassword"/> instead of passwords.</param>
        /// <returns><inheritdoc cref="SaveRedactedText(MFilesAPI.Vault, SecurityAttribute.UserLevel, string)"/></returns>
        public virtual TConfig SaveRedactedText(IConfigurationRequestContext context, string configuration)
        {
            return this.SaveRedactedText(context.Vault, SecurityAttribute.ResolveUserLevel(context), configuration);
        }

        /// <summary>
        /// Loads the previous configuration and inspects it with jsut loaded JSon from <paramref name="configuration"/> to disallow changes to fields according to their <see cref="SecurityAttribute" />.
        /// </summary>
        /// <remarks>
        /// <para>
        /// It will then insert decrypted password values where <see cref="SecurityAttribute.OmittedPassword"/> is set and re-saves
        /// the config without changing.
        /// This is not used when writing to <paramref name="configuration"/>, it will overwrite everything else that is there in storage.
        /// </para>
        /// </remarks>
        /// <param name="vault"></param>
        /// <param name="userLevel"></param>
        /// <param name="configuration">The new configuration which may contain <see cref="SecurityAttribute.OmittedPassword"/> instead of passwords.</param>
        /// <exception cref="UnauthorizedAccessException"><paramref name="userLevel" /> does not have privileges.</exception>
        /// <returns>Configuration saved with given security settings.</returns>
        public virtual TConfig SaveRedactedText(MFilesAPI.Vault vault, SecurityAttribute.UserLevel userLevel, string configuration)
        {
            // The new text is parsed before anything is read from storage, so malformed input
            // throws and nothing is saved.
            JObject json_config_new = ParseObject(configuration);

            // load existing and inspect the fields for security attributes
            string previousConfigText = this.LoadText(vault);

            // An empty or missing previous configuration becomes "{}", which still lets the
            // security rules run against it.
            if (string.IsNullOrEmpty(previousConfigText))
                previousConfigText = JsonConvert.SerializeObject(new { });

            JObject json_config_previous = null;
            try
            {
                // If a system admin's previous text is invalid, json_config_previous stays null,
                // the checks are skipped, and the new configuration replaces it.
                json_config_previous = ParseObject(previousConfigText);
            }
            catch(Exception ex)
            {
                if (userLevel != SecurityAttribute.UserLevel.SystemAdmin)
                    throw new Exception("The application's previous configuraton is invalid. Please ask a System Admin to fix it.", ex);
            }

            if (json_config_previous != null)
            {
                // Passed by ref because enforcement may rewrite the new object, for example by
                // restoring protected or omitted values from the previous one.
                this.Security.EnforceSecurityAttribute(userLevel, json_config_previous, ref json_config_new);
            }

            // re-write the config with omitted passwords just deserialized
            TConfig configObj = json_config_new.ToObject<TConfig>();
            // The text saved is the enforced JSON, not the caller's original string; ToObject runs
            // first, so a document that does not fit TConfig throws before anything is written.
            this.Save(vault, json_config_new.ToString());

            return configObj;
        }

        /// <summary>
        /// Generates the base schema for the configuration to be used in the editor.
        /// </summary>
        /// <param name="context">The context where to generate the schema. Determines the <see cref="IConfigurationRequestContext.UI"/> for which to generate the schema,
        /// by determining which properties shoudl be left out.</param>
        /// <returns>The JSON schema for editing the configuration.</returns>
        public virtual Schema GetSchema(IConfigurationRequestContext context)
        {
            // The request context decides which members SecurityAttribute drops from the schema
            // for this user.
            return new SolviVio.Configuration.JsonEditor.SchemaGenerator()
            {
                ConfigurationRequestContext = context,
                ResourceManager = this.ResourceManager
            }
            .GenerateSchema( typeof(TConfig) );
        }

        /// <summary>
        /// Reads raw configuration JSON from given <paramref name="vault"/>.
        /// </summary>
        /// <remarks>This method does not strip anything and does not deserialize the value.</remarks>
        /// <param name="vault">Vault to read from.</param>
        /// <returns>The JSON configuration text.</returns>
        public virtual string LoadText(MFilesAPI.Vault vault)
        {
            // Returns the raw stored text, which may be null or empty when nothing is stored yet.
            return this.Storage.ReadConfigurationData(vault, this.Namespace, this.Key);
        }

        /// <summary>
        /// Reads the configuration object from given <paramref name="vault"/>.
        /// </summary>
        /// <param name="vault">Vault to read from.</param>
        /// <returns>The configuration object.</returns>
        public virtual TConfig Load(MFilesAPI.Vault vault)
        {
            return this.Storage.Load<TConfig>( vault, this.Namespace, this.Key );
        }

        /// <summary>
        /// Writes the JSON string to the configuration in the given Vault.
        /// </summary>
        /// <param name="vault">The vault to save the config to.</param>
        /// <param name="configText">Configuration JSON.</param>
        public virtual void Save(MFilesAPI.Vault vault, string configText)
        {
            this.Storage.SaveConfigurationData(vault, this.Namespace, configText, Key);
        }

        /// <summary>
        /// De-serializes a configuration class instance into JSON.
        /// </summary>
        /// <param name="config">The configuration to serialize.</param>
        /// <returns>Serialized class as JSON.</returns>
        public virtual string Serialize(TConfig config)
        {
            return this.Storage.Serialize(config);
        }

        /// <summary>
        /// Serializes a JSON config text into a Configuration class instance.
        /// </summary>
        /// <param name="configText">The configuration JSON.</param>
        /// <returns>Restored configuration class instance.</returns>
        public virtual TConfig Deserialize(string configText)
        {
            return this.Storage.Deserialize<TConfig>( configText );
        }

        /// <summary>
        /// Parses the JSON object without converting date strings.
        /// </summary>
        /// <param name="configText"></param>
        /// <returns></returns>
        protected virtual JObject ParseObject(string configText)
        {
            var jsonSettings = new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None
            };
            // Dates stay as strings so round-tripping does not reformat date-like values; the cast
            // throws when the top-level JSON is not an object.
            return (JObject)JsonConvert.DeserializeObject(configText, jsonSettings);
        }
    }
}
