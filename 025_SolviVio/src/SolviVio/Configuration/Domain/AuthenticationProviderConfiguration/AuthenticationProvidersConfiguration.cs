/*
 * Gathers all authentication provider settings into one data contract: a single basic provider
 * plus lists of OAuth, LDAP, ADFS and SAML providers. No constructor fills the lists, so each one
 * is null until it is set or read in, and consumers must check for null before iterating.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.AuthenticationProviderConfiguration
{
    [Serializable]
    [DataContractAttribute]
    public class AuthenticationProvidersConfiguration
	{
        [DataMember(Name = "defaultConfiguration", EmitDefaultValue=true, IsRequired=false, Order=1)]
        public string DefaultConfiguration { get; set; }

        /// <summary>
        /// EmitDefaultValue is false here and on the lists below, so a null entry is left out of
        /// the written output instead of being written as null. DefaultConfiguration, by contrast,
        /// is written even when it is null.
        /// </summary>
        [DataMember(Name = "basicAuthenticationProvider", EmitDefaultValue = false, IsRequired = false, Order = 2)]
		public BasicAuthenticationProviderConfiguration BasicAuthenticationProvider { get; set; }

        [DataMember(Name = "oauthProviders", EmitDefaultValue = false, IsRequired = false, Order = 3)]
		public List<OAuthProviderConfiguration> OAuthProviders { get; set; }

        [DataMember(Name = "ldapProviders", EmitDefaultValue = false, IsRequired = false, Order = 4)]
		public List<LdapProviderConfiguration> LdapProviders { get; set; }

        [DataMember(Name = "adfsProviders", EmitDefaultValue = false, IsRequired = false, Order = 5)]
		public List<AdfsProviderConfiguration> AdfsProviders { get; set; }

        [DataMember(Name = "samlProviders", EmitDefaultValue = false, IsRequired = false, Order = 6)]
		public List<SamlProviderConfiguration> SamlProviders { get; set; }
	}
}
