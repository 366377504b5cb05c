/*
 * Settings for one OAuth authentication provider: endpoints, client credentials, scope and
 * resource, and several behaviour switches. Authorization endpoint, token endpoint and client ID
 * are required along with name and assembly; the remaining strings may be absent and are then
 * null. Like the other provider classes, it ends with the three plugin-info keys at orders 30 to
 * 32. Its constructor presets the assembly to the editor default.
 */
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.AuthenticationProviderConfiguration
{
    [Serializable]
    [DataContractAttribute]
    public class OAuthProviderConfiguration
    {
        [DataMember(Name = "name", IsRequired = true, Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "assembly", EmitDefaultValue = true, IsRequired = true, Order = 2)]
        [JsonConfEditor(Hidden = true, DefaultValue = "CyviRel.AuthenticationProviders.OAuth")]
        public string Assembly { get; set; }

        [DataMember(Name = "authorizationEndpoint", IsRequired = true, Order = 3)]
        public string AuthorizationEndpoint { get; set; }
        [DataMember(Name = "tokenEndpoint", IsRequired = true, Order = 4)]
        public string TokenEndpoint { get; set; }
        [DataMember(Name = "clientID", IsRequired = true, Order = 5)]
        public string ClientID { get; set; }
        /// <summary>
        /// The client secret is optional, so an entry still deserializes when only a client ID is
        /// given.
        /// </summary>
        [DataMember(Name = "clientSecret", Order = 6)]
        public string ClientSecret { get; set; }
        [DataMember(Name = "scope", Order = 7)]
        public string Scope { get; set; }
        [DataMember(Name = "resource", Order = 8)]
        public string Resource { get; set; }
        /// <summary>
        /// Kept as one string; this class does not parse or validate the value.
        /// </summary>
        [DataMember(Name = "clearCookiesOfDomainsBeforeElectronicSignature", Order = 9)]
        public string ClearCookiesOfDomainsBeforeElectronicSignature { get; set; }
        [DataMember(Name = "authenticationPurpose", Order = 10)]
        public string AuthenticationPurpose { get; set; }

        [DataMember(Name = "enableLogging", Order = 11)]
        public bool EnableLogging { get; set; }

        [DataMember(Name = "promptLoginParameter", Order = 12)]
        public string PromptLoginParameter { get; set; }

        /// <summary>
        /// This key and the two after it have EmitDefaultValue false, so when null they are dropped
        /// from the written output. The earlier optional keys, in contrast, are written as null.
        /// </summary>
        [DataMember(Name = "siteRealm", EmitDefaultValue=false, Order =13)]
        public string SiteRealm { get; set; }

        [DataMember(Name = "grantType", EmitDefaultValue = false, Order = 14)]
        public string GrantType { get; set; }

        /// <summary>
        /// JsonConfEditor is applied here with no arguments, so it sets neither Hidden nor
        /// DefaultValue, unlike the plugin-info keys below.
        /// </summary>
        [DataMember(Name = "redirectURI", EmitDefaultValue = false, Order = 15)]
        [JsonConfEditor()]
        public string RedirectURI { get; set; }

        /// <summary>
        /// Default false.
        /// With this setting it explicitly state, that this OIDIC provider is using id_token as an access_token
        /// </summary>
        [DataMember(Name = "useIdTokenAsAccessToken", Order = 16)]
        public bool UseIdTokenAsAccessToken { get; set; }

        [DataMember(Name = "piScope", EmitDefaultValue = true, Order = 30)]
        [JsonConfEditor(Hidden = true, DefaultValue = "")]
        public string PluginInfoScope { get; set; }

        [DataMember(Name = "scopeIndependent", EmitDefaultValue = true, Order = 31)]
        [JsonConfEditor(Hidden = true, DefaultValue = true)]
        public bool PluginInfoScopeIndependent { get; set; }

        [DataMember(Name = "bridgeClass", EmitDefaultValue = true, Order = 32)]
        [JsonConfEditor(Hidden = true, DefaultValue = "")]
        public string PluginInfoBridgeClass { get; set; }

        public OAuthProviderConfiguration()
        {
            Assembly = "CyviRel.AuthenticationProviders.OAuth";
        }
    }
}
