/*
 * Settings for one SAML authentication provider: the service provider's identity and certificate,
 * sign-on and logout URLs, assertion consumer URLs, and switches for logging, request signing and
 * cache or cookie clearing. Only name and assembly are required; every other key may be absent and
 * then reads as null or false. Its assembly value matches the ADFS provider's, while the basic,
 * LDAP and OAuth classes each name their own. Members are written in Order 1 to 19, then the
 * shared plugin-info keys at 30 to 32.
 */
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.AuthenticationProviderConfiguration
{
    [Serializable]
    [DataContractAttribute]
    public class SamlProviderConfiguration
	{
		[DataMember(Name = "name", IsRequired = true, Order = 1)]
		public string Name { get; set; }

		/// <summary>
		/// Required on input; the editor default and constructor value must stay equal to
		/// "CyviRel.AuthenticationProviders.Core" so new and edited entries agree.
		/// </summary>
		[DataMember(Name = "assembly", EmitDefaultValue = true, IsRequired = true, Order = 2)]
		[JsonConfEditor(Hidden = true, DefaultValue = "CyviRel.AuthenticationProviders.Core")]
		public string Assembly { get; set; }

		/// <summary>
		/// The certificate can be described by several optional keys: inline value, file, serial
		/// number, thumbprint and subject. This class does not require any one of them or check
		/// that they agree with each other.
		/// </summary>
		[DataMember(Name = "serviceProviderEntityID", Order = 3)]
		public string ServiceProviderEntityID { get; set; }
		[DataMember(Name = "serviceProviderName", Order = 4)]
		public string ServiceProviderName { get; set; }
		[DataMember(Name = "serviceProviderCertificate", Order = 5)]
		public string ServiceProviderCertificate { get; set; }
		[DataMember(Name = "serviceProviderCertificateFile", Order = 6)]
		public string ServiceProviderCertificateFile { get; set; }
		[DataMember(Name = "serviceProviderCertificateSerialNumber", Order = 7)]
		public string ServiceProviderCertificateSerialNumber { get; set; }
		[DataMember(Name = "serviceProviderCertificateThumbprint", Order = 8)]
		public string ServiceProviderCertificateThumbprint { get; set; }
		[DataMember(Name = "serviceProviderCertificateSubject", Order = 9)]
		public string ServiceProviderCertificateSubject { get; set; }
		[DataMember(Name = "idPInitiatedSloUrl", Order = 10)]
		public string IdPInitiatedSloUrl { get; set; }
		/// <summary>
		/// The binding is kept as a plain string, and no set of allowed values is enforced here.
		/// </summary>
		[DataMember(Name = "singleSignOnServiceBinding", Order = 11)]
		public string SingleSignOnServiceBinding { get; set; }
		[DataMember(Name = "singleSignOnServiceUrl", Order = 12)]
		public string SingleSignOnServiceUrl { get; set; }

		[DataMember(Name = "enableLogging", Order = 13)]
		public bool EnableLogging { get; set; }

		[DataMember(Name = "authenticationPurpose", Order = 14)]
		public string AuthenticationPurpose { get; set; }

		/// <summary>
		/// Two assertion consumer URLs are kept, one for native clients and one general. Both are
		/// optional and independent in this class.
		/// </summary>
		[DataMember(Name = "assertionConsumerServiceUrlForNative", Order = 15)]
		public string AssertionConsumerServiceUrlForNative { get; set; }

		[DataMember(Name = "assertionConsumerServiceUrl", Order = 16)]
		public string AssertionConsumerServiceUrl { get; set; }

		/// <summary>
		/// to force reauthentication at IdP side on check-in of record
		/// </summary>
		[DataMember(Name = "clearAuthenticationCache", Order = 17)]
		public bool ClearAuthenticationCache { get; set; }

		[DataMember(Name = "clearCookiesOfDomainsBeforeElectronicSignature", Order = 18)]
		public string ClearCookiesOfDomainsBeforeElectronicSignature { get; set; }

		/// <summary>
		/// False when the key is absent. Whether any certificate key is also set is not checked
		/// against this flag here.
		/// </summary>
		[DataMember(Name = "signAuthnRequest", Order = 19)]
		public bool SignAuthnRequest { get; set; }

		[DataMember(Name = "piScope", EmitDefaultValue = true, Order = 30)]
		[JsonConfEditor(Hidden = true, DefaultValue = "")]
		public string PluginInfoScope { get; set; }

		[DataMember(Name = "scopeIndependent", EmitDefaultValue = true, Order = 31)]
		[JsonConfEditor(Hidden = true, DefaultValue = true)]
		public bool PluginInfoScopeIndependent { get; set; }

		[DataMember(Name = "bridgeClass", EmitDefaultValue = true, Order = 32)]
		[JsonConfEditor(Hidden = true, DefaultValue = "")]
		public string PluginInfoBridgeClass { get; set; }

		public SamlProviderConfiguration()
		{
			Assembly = "CyviRel.AuthenticationProviders.Core";
		}
	}
}
