/*
 * Settings for one LDAP authentication provider: server address and connection options, the user
 * DN pattern, and certificate and SSL options. Besides name and assembly, the server address and
 * user DN pattern are marked required. Every numeric option is optional and is 0 when its key is
 * absent, since the constructor only presets Assembly.
 */
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.AuthenticationProviderConfiguration
{
    [Serializable]
    [DataContractAttribute]
    public class LdapProviderConfiguration
    {
        [DataMember(Name = "name", IsRequired = true, Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "assembly", EmitDefaultValue = true, IsRequired = true, Order = 2)]
        [JsonConfEditor(Hidden = true, DefaultValue = "CyviRel.AuthenticationProviders.LDAP")]
        public string Assembly { get; set; }

        [DataMember(Name = "ldapServerAddress", IsRequired = true, Order = 3)]
        public string LDAPServerAddress { get; set; }
        /// <summary>
        /// Port, timeout, protocol version and authentication type are plain ints with no default
        /// set in this class, so an omitted key gives 0 rather than any preset value.
        /// </summary>
        [DataMember(Name = "ldapServerPort", Order = 4)]
        public int LDAPServerPort { get; set; }
        [DataMember(Name = "ldapServerConnectionTimeOut", Order = 5)]
        public int LDAPServerConnectionTimeOut { get; set; }
        [DataMember(Name = "ldapServerProtocolVersion", Order = 6)]
        public int LDAPServerProtocolVersion { get; set; }
        [DataMember(Name = "ldapServerAuthenticationType", Order = 7)]
        public int LDAPServerAuthenticationType { get; set; }
        /// <summary>
        /// Required together with ldapServerAddress. The pattern is stored as text exactly as
        /// given; this class neither checks its form nor fills it in.
        /// </summary>
        [DataMember(Name = "userDNPattern", IsRequired = true, Order = 8)]
        public string UserDNPattern { get; set; }
        [DataMember(Name = "domain", Order = 9)]
        public string Domain { get; set; }
        [DataMember(Name = "clientCertificatePath", Order = 10)]
        public string ClientCertificatePath { get; set; }

        /// <summary>
        /// UseSSL and VerifyServerCertificate are false when absent, and the revocation mode, an
        /// int, likewise becomes 0. This class enforces no dependency among these three keys.
        /// </summary>
        [DataMember(Name = "useSSL", Order = 11)]
        public bool UseSSL { get; set; }
        [DataMember(Name = "verifyServerCertificate", Order = 12)]
        public bool VerifyServerCertificate { get; set; }
        [DataMember(Name = "serverCertificateRevocationMode", Order = 13)]
        public int ServerCertificateRevocationMode { get; set; }

        /// <summary>
        /// Order 30 leaves 14 to 29 unused and keeps the plugin-info keys after all LDAP keys in
        /// the written output.
        /// </summary>
        [DataMember(Name = "piScope", EmitDefaultValue = true, Order = 30)]
        [JsonConfEditor(Hidden = true, DefaultValue = "")]
        public string PluginInfoScope { get; set; }

        [DataMember(Name = "scopeIndependent", EmitDefaultValue = true, Order = 31)]
        [JsonConfEditor(Hidden = true, DefaultValue = true)]
        public bool PluginInfoScopeIndependent { get; set; }

        [DataMember(Name = "bridgeClass", EmitDefaultValue = true, Order = 32)]
        [JsonConfEditor(Hidden = true, DefaultValue = "")]
        public string PluginInfoBridgeClass { get; set; }

        public LdapProviderConfiguration()
        {
            Assembly = "CyviRel.AuthenticationProviders.LDAP";
        }
    }
}
