/*
 * Defines the connector's stored settings for one external object type: the Salesforce object,
 * column list, include and exclude filters, date handling, proxy, batching, sandbox, domain and
 * token. The JsonConfEditor attributes shape the admin editor, Security limits changes to vault
 * administrators, and each DataMember name sets the stored key. DataSource fills the credentials
 * when connecting and reads UseBatchedRefresh and Picklist. It also fills many of these settings
 * from legacy object type strings during upgrade.
 */
using CyviRel.Extensibility.Framework.ExternalObjectTypes;
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.JALMETRA.Salesforce
{
    /// <summary>
    /// Every DataMember in this class sets EmitDefaultValue = false, so false flags, null strings
    /// and a null QueryBatchSize are left out of the serialized form.
    /// </summary>
    [JsonConfEditor()]
    [DataContract]
    public class ConfigurationRoot
    {
        /// <summary>
        /// Static, so all instances share one value; DataSource.GetSupportedAuthentications passes
        /// it as the BasicAuthenticationInfo name, so changing it changes the authentication
        /// provider name the framework sees.
        /// </summary>
        public static string AuthenticationProviderName = "BasicAuthentication";

        /// <summary>
        /// Required in the editor but not by DataMember, so stored data without objectType still
        /// loads, leaving null here; UpgradeConfigFromObjectType fills it from the legacy 'type'
        /// setting.
        /// </summary>
        [JsonConfEditor(Label = "Salesforce Object", HelpText = "The name of the Salesforce object.", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "objectType", IsRequired = false, EmitDefaultValue = false)]
        public string ObjectType { get; set; }

        [JsonConfEditor(Label = "Allow Deletion", HelpText = "If this is set to \"Yes\", Salesforce entities get deleted when the corresponding objects are deleted in M-Files.\n\n", IsRequired = false, DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "allowDelete", IsRequired = false, EmitDefaultValue = false)]
        public bool AllowDelete { get; set; }

        [JsonConfEditor(Label = "Ignore Update Conflicts", HelpText = "Specifies whether update conflicts are ignored.\nUpdate conflicts occur when M-Files detects during an update conflict check that the value of the mapped Salesforce object field has changed since the last update. If this is set to \"Yes\", M-Files ignores the update conflict and updates the value to Salesforce CRM. Otherwise, the update operation fails.", IsRequired = false, DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "skipConflicts", IsRequired = false, EmitDefaultValue = false)]
        public bool SkipConflicts { get; set; }

        /// <summary>
        /// UpgradeConfigFromObjectType copies the legacy 'includefilter' value here unchanged,
        /// including any spaces that followed the equals sign.
        /// </summary>
        [JsonConfEditor(Label = "Include Filter", HelpText = "If set, only the objects that match the filter condition are imported.\n\nExample of include filter:\nRecordTypeID = '0634G000007BafVQNH'", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "includeFilter", IsRequired = false, EmitDefaultValue = false)]
        public string IncludeFilter { get; set; }

        /// <summary>
        /// Filled from the legacy 'excludefilter' value the same way as IncludeFilter.
        /// </summary>
        [JsonConfEditor(Label = "Exclude Filter", HelpText = "If set, the objects that match the filter condition are excluded from import.\n\nExample of exclude filter:\nRecordTypeID = '0634G000007BafVQNH'\nIsConverted = true\nLastModified > 2012-10-12T00:00:00.000Z\nLastModified < 2012-10-12T00:00:00.000Z", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "excludeFilter", IsRequired = false, EmitDefaultValue = false)]
        public string ExcludeFilter { get; set; }

        [JsonConfEditor(Label = "Date and Time Field Format", HelpText = "Specifies how date and time field values are read from Salesforce.\n\n- Default: The Salesforce date values are used.\n- Use Custom Time Zone Conversion: With this option, you can set the Salesforce connector to convert Salesforce date values from UTC to a specified time zone. If you select this option, you must specify the \"Custom Time Zone\" setting.", DefaultValue = DateAndTimeValueOption.Default)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "dateTimeValueHandlingOption", EmitDefaultValue = false)]
        public DateAndTimeValueOption DateAndTimeValueHandlingOption { get; set; }

        /// <summary>
        /// ShowWhen compares the stored option text with ===, so this field appears only when
        /// dateTimeValueHandlingOption is stored as the name 'UseCustomTimeZone'; an empty string
        /// is the editor default.
        /// </summary>
        [JsonConfEditor(ShowWhen = ".parent._children{ .key == 'dateTimeValueHandlingOption' && .value === 'UseCustomTimeZone' }", Label = "Custom Time Zone", HelpText = "Set the time zone that the Salesforce date values are converted to.", IsRequired = false, TypeEditor = "options", DefaultValue = "")]
        [TimeZone]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "customTimeZone", IsRequired = false, EmitDefaultValue = false)]
        public string CustomTimeZone { get; set; }

        /// <summary>
        /// DataSource.RunCustomValidation reports an error when this is non-empty and any column
        /// mapping has Insert set, so such a configuration fails validation.
        /// </summary>
        [JsonConfEditor(Label = "Picklist", HelpText = "For M-Files value list, define the Salesforce picklist to get the values from.", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "picklist", IsRequired = false, EmitDefaultValue = false)]
        public string Picklist { get; set; }

        /// <summary>
        /// UpgradeConfigFromObjectType sets this to true only together with ProxySettings, and only
        /// when both a legacy proxy host and a proxy port exist.
        /// </summary>
        [JsonConfEditor(Label = "Use Proxy Connection", HelpText = "Use proxy connection.", IsRequired = false, DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "useProxy", IsRequired = false, EmitDefaultValue = false)]
        public bool UseProxy { get; set; }

        /// <summary>
        /// Shown only while useProxy is true; nothing in this class creates an instance, so it
        /// stays null until set.
        /// </summary>
        [JsonConfEditor(ShowWhen = ".parent._children{ .key == 'useProxy' && .value == true }", Label = "Proxy Connection Settings", HelpText = "Define the proxy connection settings.", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "proxySettings", IsRequired = false, EmitDefaultValue = false)]
        public ProxyConnection ProxySettings { get; set; }

        /// <summary>
        /// DataSource.UseBatchedRefresh returns this flag and falls back to false when the whole
        /// custom configuration is missing.
        /// </summary>
        [JsonConfEditor(Label = "Use Batched Refresh", HelpText = "If this is set to \"Yes\", M-Files Server reads records from the connector in batches.\n", IsRequired = false, DefaultValue = false)]
        [BatchedRefreshCapability]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "useBatched", IsRequired = false, EmitDefaultValue = false)]
        public bool UseBatchedRefresh { get; set; }

        /// <summary>
        /// Nullable, so a configuration without queryBatchSize holds null rather than 0; the 1 to
        /// 2000 range and the 1000 default belong to the editor attribute, and the property itself
        /// accepts any int.
        /// </summary>
        [JsonConfIntegerEditor(Label = "Query Batch Size", HelpText = "Controls the batch size used when the connector queries rows from Salesforce.\n", DefaultValue = 1000, Min = 1, Max = 2000)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "queryBatchSize", IsRequired = false, EmitDefaultValue = false)]
        public int? QueryBatchSize { get; set; }

        /// <summary>
        /// The false initializer matches default(bool), so a new object and one read without
        /// forceRefreshAllItems agree.
        /// </summary>
        [JsonConfEditor(Label = "Force Refresh of All Items", HelpText = "Enable this setting only temporarily because it decreases the refresh performance significantly.\n\nIf this is set to \"Yes\", the quick and full refresh operations always synchronize all items that reside in the external database and match the conditions of this configuration.\nWhen this is set to \"No\", the refresh operations synchronize only changes after the last refresh.", IsRequired = false, DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "forceRefreshAllItems", IsRequired = false, EmitDefaultValue = false)]
        public bool ForceRefreshAllItems { get; set; } = false;

        [JsonConfEditor(Label = "Use Sandbox Connection", HelpText = "Use sandbox connection.", IsRequired = false, DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "useSandbox", IsRequired = false, EmitDefaultValue = false)]
        public bool UseSandbox { get; set; }

        /// <summary>
        /// A new instance starts with an empty list rather than null, so
        /// UpgradeConfigFromObjectType can append to it directly; legacy 'Id,Name' adds 'Id' and
        /// 'Name'.
        /// </summary>
        [JsonConfEditor(Label = "Columns to Import", ChildName = "Salesforce object field", HelpText = "These settings specify which Salesforce object fields/columns are imported from the Salesforce CRM service.\n\n", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "columnsToFetch", IsRequired = false, EmitDefaultValue = false)]
        public List<string> ColumnsToFetch { get; set; } = new List<string>();

        /// <summary>
        /// Username and Password have no DataMember, so data contract serialization leaves them
        /// out; OpenConnection fills both from authentication data on each connection, and
        /// UpgradeConfigFromObjectType fills them from legacy settings.
        /// </summary>
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// Required in the editor only; UpgradeConfigFromObjectType copies the legacy 'token'
        /// setting from the object type's connection string.
        /// </summary>
        [JsonConfEditor(Label = "Security Token", HelpText = "The Integration user's security token.", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "token", IsRequired = false, EmitDefaultValue = false)]
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// Starts as a new MyDomainConfiguration, so a freshly built instance never holds null
        /// here.
        /// </summary>
        [JsonConfEditor(Label = "My Domain", HelpText = "Settings for My Domain URLs.\nIf a My Domain URL is not defined, the connection uses a default Salesforce URL.", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [DataMember(Name = "myDomain", IsRequired = false, EmitDefaultValue = false)]
        public MyDomainConfiguration MyDomain { get; set; } = new MyDomainConfiguration();
    }
}
