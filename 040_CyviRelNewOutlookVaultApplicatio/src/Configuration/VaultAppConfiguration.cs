/*
 * Defines the settings objects for the vault application's configuration. They are read and
 * written by data contract under the DataMember names, and shown in a configuration editor through
 * the JsonConfEditor and Security attributes. VaultAppConfiguration is the root. Its property
 * initializers give the defaults, and it hands its LogConfiguration to the logging setup through
 * GetLoggingConfiguration. Its Validate method reports findings lazily. Each entry in its
 * federated authentication list names an identity provider type, and that type decides which of
 * two nested provider settings the editor shows. All three federated classes compare by value and
 * hash the same fields they compare.
 */
using CyviRel.NewOutlook.VaultApplication.Configuration.EmailClasses;
using CyviRel.NewOutlook.VaultApplication.Configuration.EmailPropertyMappings;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.Targets;
using SolviVio.Core;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SecurityAttribute = SolviVio.Configuration.SecurityAttribute;

namespace CyviRel.NewOutlook.VaultApplication.Configuration
{
    /// <summary>
    /// Root settings object. The JSON keys are the DataMember Name values, not the property names,
    /// so renaming a Name breaks the mapping to stored configuration. Properties without an Order
    /// value, such as requestTimeout and conversationSavingInterval, are hidden editor fields. Note
    /// that TitleDatePrefixEnabled is initialized to true even though a bool would default to
    /// false, matching its editor DefaultValue.
    /// </summary>
    [DataContract]
    [SolviVio.Configuration.Resources.UsesVafConfigurationResourceManager]
    [SolviVio.Configuration.Logging.NLog.Resources.UsesNLogResourceManager]
    [UsesNewOutlookResourceManager]
    public class VaultAppConfiguration : IConfigurationWithLoggingConfiguration
    {
        /// <summary>
        /// Tenant ID to authentication
        /// </summary>
        [DataMember(Name = "tenantId", Order = 1)]
        [JsonConfEditor(IsRequired = true, HelpText = "$$TenantId_HelpText", Label = "$$TenantId_Label")]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdministrator,
            IsPassword = false,              
            ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public string TenantId { get; set; }

        /// <summary>
        /// Determines whether OBO flow has to accommodate or not
        /// </summary>
        [DataMember(Name = "onBehalfOfFlowEnabled", Order = 8)]
        [JsonConfEditor(IsRequired = false, DefaultValue = false, HelpText = "$$EnableOboFlow_HelpText", Label = "$$EnableOboFlow_Label")]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdministrator,
            ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public bool OnBehalfOfFlowEnabled { get; set; }

        /// <summary>
        /// Enforces TLS 1.2 protocol for requests sent by the backend application.
        /// </summary>
        [DataMember(Name = "enforceTls12", Order = 22)]
        [JsonConfEditor(Label = "$$EnforceTls12_Label", HelpText = "$$EnforceTls12_HelpText", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public bool EnforceTls12 { get; set; }

        /// <summary>
        /// Shows or hides the key generation dashboard.
        /// </summary>
        [DataMember(Name = "showKeyGenerationDashboard")]
        [JsonConfEditor(IsRequired = false, Hidden = true)]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdministrator,
            ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public bool ShowKeyGenerationDashboard { get; set; }

        /// <summary>
        /// Determines whether the date prefixes to the title has to apply or not at add-in side.
        /// </summary>
        [DataMember(Name = "enableTitleDatePrefix", Order = 2)]
        [JsonConfEditor(HelpText = "$$EnableTitleDatePrefix_HelpText", Label = "$$EnableTitleDatePrefix_Label", DefaultValue = true)]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdministrator,
            ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public bool TitleDatePrefixEnabled { get; set; } = true;

        /// <summary>
        /// Stores the list of email classes.
        /// </summary>
        [DataMember(Name = "emailClasses", EmitDefaultValue = false, Order = 3)]
        [JsonConfEditor(Label = "$$EmailClasses_Label",
            ChildName = "$$EmailClasses_ChildName",
            HelpText = "$$EmailClasses_HelpText",
            IsRequired = false)]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdministrator,
            ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public List<EmailClassSettings> EmailClasses { get; set; } = new List<EmailClassSettings>();
        
        /// <summary>
        /// Stores which email properties are required.
        /// </summary>
        [DataMember(Name = "emailPropertyMappings", Order = 4)]
        [JsonConfEditor(Label = "$$EmailPropertyMappings_Label",
            HelpText = "$$EmailPropertyMappings_HelpText")]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdministrator, 
            ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public EmailPropertyMapping EmailPropertyMappings { get; set; } = new EmailPropertyMapping();

        /// <summary>
        /// Stores organization email hosts. 
        /// </summary>
        [DataMember(Name = "organizationEmailHosts", Order = 5)]
        [JsonConfEditor(HelpText = "$$OrganizationEmailHosts_HelpText", Label = "$$OrganizationEmailHosts_Label", IsRequired = true)]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdministrator,
            ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public List<string> OrganizationEmailHosts { get; set; } = new List<string>();

        /// <summary>
        /// Stores authorization configurations for calling Microsoft Graph API.
        /// </summary>
        [DataMember(Name = "graphAuthorization", Order = 6)]
        [JsonConfEditor(IsRequired = true, HelpText = "$$Authorization_HelpText", Label = "$$Authorization_Label")]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdministrator,
            ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public AuthorizationConfiguration Authorization { get; set; } = new AuthorizationConfiguration();

        /// <summary>
        /// Stores configurations for identity providers used in the federated authentication.
        /// </summary>
        [DataMember(Name = "federatedAuthenticationConfigurations", Order = 7)]
        [JsonConfEditor(IsRequired = false,
            HelpText = "The identity provider configurations are used in federated authentication.",
            Label = "Identity Provider Configurations",
            ChildName = "Identity Provider Configuration")]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdministrator,
            ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public List<Configuration.FederatedAuthenticationConfigurations.FederatedAuthenticationConfiguration> FederatedAuthenticationConfigurations { get; set; } = new List<Configuration.FederatedAuthenticationConfigurations.FederatedAuthenticationConfiguration>();

        /// <summary>
        /// Stores default user settings.
        /// </summary>
        [DataMember(Name = "defaultUserSettings", Order = 9)]
        [JsonConfEditor(IsRequired = false, HelpText = "$$DefaultUserSettings_HelpText", Label = "$$DefaultUserSettings_Label")]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdministrator,
            ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public DefaultUserSettings DefaultUserSettings { get; set; } = new DefaultUserSettings();

        /// <summary>
        /// Stores request timeout setting for calls to Microsoft Graph.
        /// </summary>
        [DataMember(Name = "requestTimeout")]
        [JsonConfEditor(IsRequired = false, Hidden = true, HelpText = "$$RequestTimeout_HelpText")]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdministrator,
            ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public int RequestTimeout { get; set; } = 60;

        /// <summary>
        /// Log configuration.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 20)]
        [JsonConfEditor(HelpText = "$$LogConfiguration_HelpText", Label = "$$LogConfiguration_Label")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator,
            ViewBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public DefaultTargetConfiguration LogConfiguration { get; set; } = new DefaultTargetConfiguration();
        
        /// <summary>
        /// Client log's logging level.
        /// </summary>
        [DataMember(Name = "clientLogLevel", Order = 21)]
        [JsonConfEditor(HelpText = "$$ClientLogLevel_HelpText",
            Label = "$$ClientLogLevel_Label",
            DefaultValue = ClientLogLevel.Error)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator,
            ViewBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public ClientLogLevel ClientLogLevel { get; set; } = ClientLogLevel.Error;

        /// <summary>
        /// Stores interval in seconds.
        /// Determines how often toolbar application will save conversation state.
        /// </summary>
        [DataMember(Name = "conversationSavingInterval")]
        [JsonConfEditor(Label = "$$ConversationSaving_Lable", HelpText = "$$ConversationSaving_HelpText", Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public double ConversationInterval { get; set; } = 60F;

        /// <summary>
        /// Gets the logging configuration.
        /// </summary>
        /// <returns>Logging configuration.</returns>
        public ILoggingConfiguration GetLoggingConfiguration()
        {
            // A new LoggingConfiguration is built from the current LogConfiguration on every call,
            // so edits made to LogConfiguration after an earlier call show up in the next result.
            return new LoggingConfiguration(this.LogConfiguration).GetLoggingConfiguration();
        }

        /// <summary>
        /// Iterator method: nothing runs until the caller enumerates the result. Only TenantId is
        /// checked, so the sequence holds either zero findings or exactly one. Callers decide what
        /// an Error finding means.
        /// </summary>
        internal IEnumerable<ValidationFinding> Validate()
        {
            // Null, empty and whitespace-only values such as "   " all count as missing and
            // produce the error.
            if (string.IsNullOrWhiteSpace(this.TenantId))
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "TenantID",
                    "Tenant id is invalid.");
            }
        }
    }
}

namespace CyviRel.NewOutlook.VaultApplication.Configuration.FederatedAuthenticationConfigurations
{
    /// <summary>
    /// Entra ID provider settings. They are shown only when the parent entry's IdpType is "Entra
    /// ID", and they compare equal on ClientId alone.
    /// </summary>
    [DataContract, UsesNewOutlookResourceManager]
    [JsonConfEditor(NameMember = "entraIdConfig", HelpText = "$$Fa_EntraIdConfig_Helptext")]
    public class EntraIdConfiguration : IEquatable<EntraIdConfiguration>
    {
        /// <summary>
        /// The key "clientId" and the NameMember "entraIdConfig" on the class are separate.
        /// NameMember names the object in the editor, while this key names the field inside it.
        /// </summary>
        [DataMember(Name = "clientId", Order = 1)]
        [JsonConfEditor(IsRequired = true,
            HelpText = "$$Fa_EntraIdConfig_ClientId_Helptext",
            Label = "$$Fa_EntraIdConfig_ClientId_Label")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public string ClientId { get; set; }

        /// <summary>
        /// The as cast turns any object of another type into null, and the typed Equals then
        /// returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as EntraIdConfiguration);
        }

        /// <summary>
        /// String == is ordinal and case-sensitive, so "Abc" and "abc" differ. Two instances whose
        /// ClientId is null both compare equal.
        /// </summary>
        public bool Equals(EntraIdConfiguration other)
        {
            return other != null &&
                   ClientId == other.ClientId;
        }

        /// <summary>
        /// The hash uses only ClientId, the one field Equals compares, so equal instances always
        /// give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = -451906405;
            // EqualityComparer<string>.Default returns 0 for a null ClientId, so a null value
            // hashes without throwing. The multiply relies on integer overflow wrapping, which
            // holds in the default unchecked context.
            return hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ClientId);
        }
    }

    /// <summary>
    /// One identity provider entry in the root's federated authentication list. IdpType picks which
    /// nested settings object the editor shows, but both nested objects stay in the data and both
    /// take part in equality.
    /// </summary>
    [DataContract, UsesNewOutlookResourceManager]
    [JsonConfEditor(NameMember = "fedAuthConfigs", Label = "$$Fa_AuthConfigs_Label", HelpText = "$$Fa_AuthConfigs_Helptext")]
    public class FederatedAuthenticationConfiguration : IEquatable<FederatedAuthenticationConfiguration>
    {
        /// <summary>
        /// No Security attribute here, unlike the nested provider fields, so this field carries no
        /// editor change-level restriction.
        /// </summary>
        [DataMember(Name = "configurationName")]
        [JsonConfEditor(IsRequired = true,
            Label = "$$Fa_ConfigurationName_Label",
            HelpText = "$$Fa_ConfigurationName_Helptext")]
        public string ConfigurationName { get; set; }

        /// <summary>
        /// The stored value is one of the literal option strings. The ShowWhen expressions below
        /// match on these exact texts, so changing an option here also requires changing them.
        /// </summary>
        [DataMember(Name = "idpType")]
        [JsonConfEditor(TypeEditor = "options",
            IsRequired = true,
            Options = "{\"selectOptions\": [\"Entra ID\", \"OpenAM\"] }",
            Label = "$$Fa_IdpType_Label",
            HelpText = "$$Fa_IdpType_Helptext")]
        public string IdpType { get; set; }

        /// <summary>
        /// The ShowWhen filter looks for a sibling whose key is 'IdpType' and whose value is 'Entra
        /// ID'. It is only an editor display rule, and it does not clear this value when the type
        /// changes.
        /// </summary>
        [DataMember(Name = "entraIdConfig")]
        [JsonConfEditor(IsRequired = false,
            Label = "$$Fa_EntraId_Label",
            ShowWhen = ".parent._children{.key == 'IdpType' && .value == 'Entra ID'}")]
        public EntraIdConfiguration EntraIdConfig { get; set; }

        /// <summary>
        /// This mirrors EntraIdConfig for the 'OpenAM' option. A saved entry can still hold both
        /// nested objects if the type was switched after one was filled in.
        /// </summary>
        [DataMember(Name = "openAmConfig")]
        [JsonConfEditor(IsRequired = false,
            Label = "$$Fa_OpenAm_Label",
            ShowWhen = ".parent._children{.key == 'IdpType' && .value == 'OpenAM'}")]
        public OpenAmConfiguration OpenAmConfig { get; set; }

        /// <summary>
        /// A different runtime type or null becomes null through the as cast, which gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as FederatedAuthenticationConfiguration);
        }

        /// <summary>
        /// The strings are compared ordinally. EqualityComparer&lt;T&gt;.Default routes the nested
        /// objects to their IEquatable Equals, treats two nulls as equal, and treats one null as
        /// unequal. A null EntraIdConfig against a filled one therefore makes the entries differ.
        /// </summary>
        public bool Equals(FederatedAuthenticationConfiguration other)
        {
            return other != null &&
                   ConfigurationName == other.ConfigurationName &&
                   IdpType == other.IdpType &&
                   EqualityComparer<EntraIdConfiguration>.Default.Equals(EntraIdConfig, other.EntraIdConfig) &&
                   EqualityComparer<OpenAmConfiguration>.Default.Equals(OpenAmConfig, other.OpenAmConfig);
        }

        /// <summary>
        /// The fields are hashed in the same order Equals compares them. Each step multiplies the
        /// running value by the constant and adds the next field's hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 1689913639;
            // Null strings hash as 0 through the default comparer, so entries with unset names
            // still hash.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ConfigurationName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(IdpType);
            // The nested hashes come from each class's own GetHashCode override, or 0 when the
            // property is null, which keeps the result consistent with the nested Equals.
            hashCode = hashCode * -1521134295 + EqualityComparer<EntraIdConfiguration>.Default.GetHashCode(EntraIdConfig);
            hashCode = hashCode * -1521134295 + EqualityComparer<OpenAmConfiguration>.Default.GetHashCode(OpenAmConfig);
            // The arithmetic wraps on overflow in an unchecked context, so large intermediate
            // values do not throw.
            return hashCode;
        }
    }

    /// <summary>
    /// OpenAM provider settings. They are shown only when the parent entry's IdpType is "OpenAM",
    /// and they compare equal when all three strings match.
    /// </summary>
    [DataContract, UsesNewOutlookResourceManager]
    [JsonConfEditor(NameMember = "openAmConfig", HelpText = "$$Fa_OpenAm_HelpText")]
    public class OpenAmConfiguration : IEquatable<OpenAmConfiguration>
    {
        /// <summary>
        /// Realm, client name and domain are all marked required in the editor. Only the editor
        /// enforces this, because these classes contain no validation of their own.
        /// </summary>
        [DataMember(Name = "realmName", Order = 1)]
        [JsonConfEditor(IsRequired = true,
            HelpText = "$$Fa_OpenAm_RealmName_Helptext",
            Label = "$$Fa_OpenAm_RealmName_Label")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public string RealmName { get; set; }

        /// <summary>
        /// Client name used as audience in OpenAM API
        /// </summary>
        [DataMember(Name = "openIdClientName", Order = 2)]
        [JsonConfEditor(IsRequired = true,
            HelpText = "$$Fa_OpenAm_ClientName_Helptext",
            Label = "$$Fa_OpenAm_ClientName_Label")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public string OpenIdClientName { get; set; }

        /// <summary>
        /// Domain of the OpenAM. Will be used for scopes.
        /// </summary>
        [DataMember(Name = "domain", Order = 2)]
        [JsonConfEditor(IsRequired = true,
            HelpText = "$$Fa_OpenAm_Domain_Helptext",
            Label = "$$Fa_OpenAm_Domain_Label")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public string Domain { get; set; }

        /// <summary>
        /// Casting with as makes any other type, or null, compare unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as OpenAmConfiguration);
        }

        /// <summary>
        /// All three fields must match ordinally. Fields that are null on both sides count as
        /// matching, so two empty instances are equal.
        /// </summary>
        public bool Equals(OpenAmConfiguration other)
        {
            return other != null &&
                   RealmName == other.RealmName &&
                   OpenIdClientName == other.OpenIdClientName &&
                   Domain == other.Domain;
        }

        /// <summary>
        /// The same three fields that Equals compares feed the hash, which keeps equal instances
        /// hashing alike.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 51321220;
            // A null RealmName contributes 0 through the default comparer instead of throwing.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(RealmName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(OpenIdClientName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Domain);
            // Like the other hashes here, this relies on wrapping integer multiplication in an
            // unchecked context.
            return hashCode;
        }
    }
}
