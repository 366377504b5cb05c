/*
 * Used as the issuer name registry for AD FS token validation. It accepts a signing certificate
 * only if the certificate's subject name contains the configured subject text and, when a
 * thumbprint is configured, its thumbprint contains that text too. On success it returns the
 * certificate's issuer name; on any mismatch it throws SecurityTokenException.
 */
using System.IdentityModel.Configuration;
using System.IdentityModel.Tokens;

namespace CyviRel.AuthenticationProviders.Core
{

    /// <summary>
    /// Trusted issuer name registry
    /// </summary>
    public class TrustedIssuerNameRegistry : IssuerNameRegistry
    {
        /// <summary>
        /// Must be non-empty, because an empty subject makes GetIssuerName reject every token.
        /// </summary>
        private string m_certSubject;
        /// <summary>
        /// An empty thumbprint turns the thumbprint check off.
        /// </summary>
        private string m_certThumbprint;

        /// <summary>
        /// Constructor for TrustedIssuerNameRegistry component
        /// </summary>
        public TrustedIssuerNameRegistry(string certSubject, string certThumbprint)
        {
            m_certSubject = certSubject;
            m_certThumbprint = certThumbprint;
        }

        /// <summary>
        /// GetIssuerName method verifies the subject name of the token signing certificate
        /// </summary>
        /// <param name="securityToken"></param>
        /// <returns></returns>
        public override string GetIssuerName(SecurityToken securityToken)
        {
            X509SecurityToken securityTokenAsX509 = securityToken as X509SecurityToken;

            // The match is a substring test, so a configured value of "ADFS" accepts a subject of
            // "CN=ADFS Signing". Tokens that are not X509SecurityToken are rejected here, before
            // the thumbprint check.
            if (m_certSubject.Length == 0 || securityTokenAsX509 == null || securityTokenAsX509.Certificate.SubjectName.Name == null || !securityTokenAsX509.Certificate.SubjectName.Name.Contains(m_certSubject))
                throw new System.IdentityModel.Tokens.SecurityTokenException("Untrusted issuer / subject: " + (securityTokenAsX509 == null ? null : securityTokenAsX509.Certificate.SubjectName.Name));

            if (m_certThumbprint.Length > 0)
                if (securityTokenAsX509 == null || securityTokenAsX509.Certificate.Thumbprint == null || !securityTokenAsX509.Certificate.Thumbprint.Contains(m_certThumbprint))
                    throw new System.IdentityModel.Tokens.SecurityTokenException("Untrusted issuer / thumbprint: " + securityTokenAsX509.Certificate.Thumbprint);

            // The value returned is the certificate's issuer name, not the subject that was
            // matched.
            return securityTokenAsX509.Certificate.IssuerName.Name;
        }
    }
}
