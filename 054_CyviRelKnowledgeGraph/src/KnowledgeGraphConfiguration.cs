/*
 * Holds the settings of the knowledge graph service as one serializable object, and exposes the
 * default settings text that ships embedded in the assembly. DataMember names fix the JSON keys.
 * The JsonConfEditor family of attributes sets each entry's label, help text, default, required
 * flag and visibility in the configuration editor. The Security attributes limit changes to the
 * vault administrator level and mark the two secret values as passwords. The dashboard generator
 * reads Enabled and LoggingConfiguration.Enabled to decide what to render.
 */
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using CyviRel.SimpleLog;
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System.Text;
using System.ComponentModel;

namespace CyviRel.KnowledgeGraph
{
    /// <summary>
    /// Members are serialized under their DataMember names rather than their property names, so a
    /// property can be renamed freely, but changing a Name string orphans the values already stored
    /// under the old key.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    public class KnowledgeGraphConfiguration
    {
        
        /// <summary>
        /// Gets the default settings text by decoding the embedded resource bytes, and turns any
        /// failure, such as a missing resource, into a generic Exception.
        /// </summary>
        internal static string GetDefaultConfiguration()
        {
            try
            {
                // The resource is exposed as a byte array, so it must be decoded; a UTF-8
                // byte-order mark, if the resource has one, stays in the returned string as a
                // leading U+FEFF character.
                var defaultConfigBytes = Properties.Resources.knowledge_graph_default_config;
                return Encoding.UTF8.GetString(defaultConfigBytes);
            }
            catch (Exception ex)
            {
                // The original exception is folded into the message through ToString, which
                // includes its stack trace, and is not attached as InnerException, so callers
                // can't catch it by its original type.
                throw new Exception("M-Files Knowledge Graph: Could not load the default configuration. " + ex.ToString());
            }
        }

        #region InstanceDashboard

        /// <summary>
        /// Gets or sets whether the Knowledge Graph is enabled.
        /// </summary>
        [DataMember(Name = "enabled")]
        [JsonConfEditor(Label = "Enabled", DefaultValue = false, IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool Enabled { get; set; } = false;


        /// <summary>
        /// Gets or sets the API key.
        /// </summary>
        [DataMember(Name = "apiKey")]
        [JsonConfEditor(Label = "API Key", IsRequired = false, HelpText = "The API key for the M-Files Cloud Service.")]
        [Security(IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string ApiKey { get; set; } = null;

        /// <summary>
        /// Gets or sets the integration service endpoint.
        /// </summary>
        [DataMember(Name = "endpoint")]
        [JsonConfEditor(Label = "Knowledge Graph Service URI", DefaultValue = "https://westeurope.ai.example", HelpText = "The URI of the server running the Knowledge Graph service.", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string Endpoint { get; set; } = "https://westeurope.ai.example";

        /// <summary>
        /// Gets or sets the integration service port.
        /// </summary>
        [DataMember(Name = "port")]
        [JsonConfEditor(Label = "Knowledge Graph Service port", DefaultValue = "443", HelpText = "The port of the Knowledge Graph service.", Hidden = true, IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public int Port { get; set; } = 443;

        /// <summary>
        /// Gets or sets the HTTP timeout of requests.
        /// </summary>
        [DataMember(Name = "httpTimeout")]
        [JsonConfIntegerEditor(Label = "HTTP Timeout for calls to the cloud service.", DefaultValue = 600, Hidden = true, Min = 0, IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [ReindexNotRequired()]
        public uint HttpTimeout { get; set; } = 600;

        /// <summary>
        /// LoggingConfiguration.
        /// </summary>
        [DataMember(Name = "logConfig")]
        [JsonConfEditor(Label = "Logging", HelpText = "The configuration to use for logging.", Hidden = true, ShowWhen = ".parent._children{.key == 'logConfig' && ( .value || .value === '' ||.value === false || .value === 0 || .value.length === 0 ) }", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [ReindexNotRequired()]
        public LoggingConfiguration LoggingConfiguration { get; set; } = new LoggingConfiguration();

        #endregion

        #region ExternalKeyVault

        /// <summary>
        /// Its Feature attribute names the same flag that the dashboard reads from
        /// ApplicationFlaggedFeatures to decide whether the key-vault status counts toward the
        /// Error state and toward health.
        /// </summary>
        [DataMember(Name = "externalKeyVaultConfig")]
        [JsonConfEditor(Label = "External Key Vault", HelpText = "The configuration to use for external key vault.", Hidden = true, ShowWhen = ".parent._children{.key == 'externalKeyVaultConfig' && ( .value || .value === '' ||.value === false || .value === 0 || .value.length === 0 ) }", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [Feature("V69710_CustomerKeyVaultInKnowledgeGraph")]
        public KeyVaultConfiguration KeyVaultConfiguration { get; set; } = new KeyVaultConfiguration();

        /// <summary>
        /// This field and the four after it are hidden in the editor and carry ReindexNotRequired,
        /// as do HttpTimeout and LoggingConfiguration. Enabled, ApiKey, Endpoint, Port and
        /// KeyVaultConfiguration lack that attribute.
        /// </summary>
        [DataMember(Name = "keyServer")]
        [JsonConfEditor(Label = "AI Key Server URI", Hidden = true, DefaultValue = "https://keyserver.example", HelpText = "The URI of the M-Files AI Public Key Server.", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [ReindexNotRequired()]
        public string KeyServer { get; set; } = "https://keyserver.example";


        /// <summary>
        /// The default is a fixed non-empty name, so an unset value in stored settings still yields
        /// a usable string rather than null.
        /// </summary>
        [DataMember(Name = "keyName")]
        [JsonConfEditor(Label = "AI Service Key Name", IsRequired = false, Hidden = true, HelpText = "The name of the service's Public Key.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [ReindexNotRequired()]
        public string KeyName { get; set; } = "mf-ai-indexer-service";


        /// <summary>
        /// The client id, secret and tenant id all default to non-empty strings, unlike ApiKey,
        /// which defaults to null, so code reading them can't use null or empty to tell "unset"
        /// apart.
        /// </summary>
        [DataMember(Name = "keyClientId")]
        [JsonConfEditor(Label = "AI Client ID", IsRequired = false, Hidden = true, HelpText = "The Client Id for accessing the M-Files Public Keys.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [ReindexNotRequired()]
        public string KeyClientId { get; set; } = "YOUR_CLIENT_ID";


        /// <summary>
        /// Besides ApiKey, this is the only setting marked IsPassword, so the two secrets get the
        /// same password treatment from the Security attribute.
        /// </summary>
        [DataMember(Name = "keyClientSecret")]
        [JsonConfEditor(Label = "AI Client Secret", IsRequired = false, Hidden = true, HelpText = "The Secret for accessing the M-Files Public Keys.")]
        [Security(IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [ReindexNotRequired()]
        public string KeyClientSecret { get; set; } = "YOUR_CLIENT_SECRET";


        /// <summary>
        /// Like the other key server fields it is optional and hidden, so an administrator only
        /// sees it if the editor shows hidden entries.
        /// </summary>
        [DataMember(Name = "keyTenantId")]
        [JsonConfEditor(Label = "AI Client Tenant ID", IsRequired = false, Hidden = true, HelpText = "The Tenant Id for accessing the M-Files Public Keys.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [ReindexNotRequired()]
        public string KeyTenantId { get; set; } = "YOUR_TENANT_ID";


        #endregion
    }
}
