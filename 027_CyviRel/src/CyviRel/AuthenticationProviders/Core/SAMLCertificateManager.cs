using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using ComponentSpace.SAML2.Certificates;
using ComponentSpace.SAML2.Configuration;

namespace CyviRel.AuthenticationProviders.Core
{
	/// <summary>
	/// A programmatic certificate manager.
	/// </summary>
	class SAMLCertificateManager : ICertificateManager
	{
		#region Constructors

		/// <summary>
		/// SAMLCertificateManager constructor.
		/// </summary>
		public SAMLCertificateManager(IDictionary<string, SAMLConfiguration> configurations)
		{
			Configurations = configurations;
			PartnerIdentityProviderSignatureCertificates = new Dictionary<Tuple<string, string>, IList<X509Certificate2>>();
		}
		#endregion
		/// <summary>
		/// Get the local identity provider signature certificates.
		/// </summary>
		/// <returns>The local identity provider signature certificates.</returns>
		public IList<X509Certificate2> GetLocalIdentityProviderSignatureCertificates(string configurationID, string partnerServiceProviderName)
		{
			return null;
		}

		/// <summary>
		/// Get the local service provider encryption certificates.
		/// </summary>
		/// <returns>The local service provider encryption certificates.</returns>
		public IList<X509Certificate2> GetLocalServiceProviderEncryptionCertificates(string configurationID, string partnerIdentityProviderName)
		{
			return null;
		}

		/// <summary>
		/// Get the local service provider signature certificates.
		/// </summary>
		/// <returns>The local service provider signature certificates.</returns>
		public IList<X509Certificate2> GetLocalServiceProviderSignatureCertificates(string configurationID, string partnerIdentityProviderName)
		{
			return null;
		}

		/// <summary>
		/// Get the partner identity provider signature certificates.
		/// </summary>
		/// <returns>The partner identity provider signature certificates.</returns>
		public IList<X509Certificate2> GetPartnerIdentityProviderSignatureCertificates(string configurationID, string partnerIdentityProviderName)
		{
			if (configurationID != null && partnerIdentityProviderName != null)
			{
				var key = new Tuple<string, string>(configurationID, partnerIdentityProviderName);
				// Throws KeyNotFoundException when no certificate was added for this configuration
				// and partner pair; only null arguments give null.
				return PartnerIdentityProviderSignatureCertificates[key];
			}
			
			return null;
		}

		/// <summary>
		/// Get the partner service provider encryption certificates.
		/// </summary>
		/// <returns>The partner service provider encryption certificates.</returns>
		public IList<X509Certificate2> GetPartnerServiceProviderEncryptionCertificates(string configurationID, string partnerServiceProviderName)
		{
			return null;
		}

		/// <summary>
		/// Get the partner service provider signature certificates.
		/// </summary>
		/// <returns>The partner service provider signature certificates.</returns>
		public IList<X509Certificate2> GetPartnerServiceProviderSignatureCertificates(string configurationID, string partnerServiceProviderName)
		{
			return null;
		}

		/// <summary>
		/// Appends to the list for the pair without removing duplicates. The configuration ID must
		/// be a key of the dictionary passed to the constructor. That dictionary is held by
		/// reference, so keys added to it later are accepted too.
		/// </summary>
		public void AddPartnerIdentityProviderSignatureCertificate(string configurationID, string partnerIdentityProviderName, X509Certificate2 certificate)
		{
			if (configurationID == null)
			{
				throw new ApplicationException("The SAML configuration ID is not set.");
			}

			if (!Configurations.ContainsKey(configurationID))
			{
				throw new ApplicationException(String.Format("The SAML configuration with ID \"{0}\" has not been configured.", configurationID));
			}

			if (partnerIdentityProviderName == null)
			{
				throw new ApplicationException("The IdentityProviderEntityID parameter is null.");
			}

			// Tuple equality compares both strings by value, so separate calls with equal IDs
			// share one list.
			var key = new Tuple<string, string>(configurationID, partnerIdentityProviderName);

			if (PartnerIdentityProviderSignatureCertificates.ContainsKey(key))
			{
				PartnerIdentityProviderSignatureCertificates[key].Add(certificate);
			}
			else
			{
				PartnerIdentityProviderSignatureCertificates.Add(
					key, new List<X509Certificate2>() { certificate }
					);
			}
		}

		#region Properties

		/// <summary>
		/// Only partner identity provider signature certificates are stored here; every other
		/// getter returns null.
		/// </summary>
		private IDictionary<Tuple<string, string>, IList<X509Certificate2>> PartnerIdentityProviderSignatureCertificates { get; set; }
		private IDictionary<string, SAMLConfiguration> Configurations { get; set; }

		#endregion

	}
}
