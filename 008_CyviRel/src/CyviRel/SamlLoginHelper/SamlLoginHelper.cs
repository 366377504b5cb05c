/*
 * Builds SAML sign-in settings from a string configuration. A static helper runs the interactive
 * sign-in through SamlAPI, parses the returned response XML, derives the ForceAuthn flag and an
 * optional RequestedAuthnContext, and masks signature values before logging.
 * ReadConfigurationFromMetadata loads identity provider metadata, can check its XML signature
 * against configured certificates, and turns the signing certificates found in it into new
 * configuration entries. Those entries go into one of two new output dictionaries depending on
 * Protocol, so SAML and OAuth share the same metadata handling. The methods keep no shared state;
 * every value comes from the configuration argument.
 */
using ComponentSpace.SAML2;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Metadata;
using ComponentSpace.SAML2.Protocols;
using CyviRel.AuthenticationProviders;
using CyviRel.AuthenticationProviders.Common;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using System.Xml;

namespace CyviRel.SamlLoginHelper
{
    /// <summary>
    /// Selects which setting names supply the metadata signature certificate files, and whether
    /// certificates read from metadata go to the server dictionary (OAuth) or the common dictionary
    /// (SAML).
    /// </summary>
    public enum Protocol
    {
        SAML,
        OAuth
    }
    public class SamlHelper
    {
        /// <summary>
        /// Returns the Base64 SAML response captured by the sign-in, and cancelledByUser tells the
        /// caller whether the user dismissed it.
        /// </summary>
        public static string AuthenticateUser(IntPtr parentHwnd, IStringDictionary configuration, out bool cancelledByUser)
        {
            // A new SamlAPI is created on every call, so nothing carries over between sign-ins
            // made through this helper.
            var api = new SamlAPI();

            return api.AuthenticateUser(parentHwnd, configuration, out cancelledByUser);
        }

        public static XmlDocument LoadSamlResponse(string samlResponseXmlData)
        {
            try
            {
                // Whitespace is kept because an XML signature covers the exact text, and
                // normalising it while loading could make a signed response fail verification
                // later.
                var xml = new XmlDocument()
                {
                    PreserveWhitespace = true
                };
                xml.LoadXml(samlResponseXmlData);
                return xml;
            }
            catch (Exception x)
            {
                // Any parse failure is rethrown as ApplicationException, with the parser error
                // kept as the inner exception.
                throw new ApplicationException(
                    "The SAML response is not a valid XML document.",
                    x);
            }
        }

        /// <summary>
        /// Returns true when any of three rules holds: ForceAuthn is true, the purpose is LogInAs,
        /// or the sign-in is for an electronic signature while ForceAuthnOnElectronicSignature is
        /// true, which is its default. Setting values must read true or false in any case, or
        /// bool.Parse throws FormatException.
        /// </summary>
        public static bool GetForceAuthnFlag(IStringDictionary configuration, bool authenticateForElectronicSignature)
        {
            var forceAuthn = bool.Parse(configuration.GetValueOrDefault(
                "ForceAuthn",
                "false").ToLowerInvariant());
            var forceAuthnOnElectronicSignature = bool.Parse(configuration.GetValueOrDefault(
                "ForceAuthnOnElectronicSignature",
                "true").ToLowerInvariant());
            // The purpose is compared ignoring case, and nothing below turns forceAuthn off once
            // it is set. Example: ForceAuthn false, ForceAuthnOnElectronicSignature missing (so
            // true) and authenticateForElectronicSignature true gives true through the next check.
            if (configuration.GetValueOrDefault("AuthenticationPurpose", "").Equals(
                "LogInAs", StringComparison.InvariantCultureIgnoreCase))
                forceAuthn = true;
            if (forceAuthnOnElectronicSignature && authenticateForElectronicSignature)
                forceAuthn = true;
            return forceAuthn;
        }

        /// <summary>
        /// Returns null, so no authentication context is requested, unless SetRequestedAuthnContext
        /// is true or the sign-in is for an electronic signature and
        /// SetRequestedAuthnContextForElectronicSignature is true; both default to false.
        /// </summary>
        public static RequestedAuthnContext GetRequestedAuthnContextFlag(IStringDictionary configuration, bool authenticateForElectronicSignature)
        {
            var setRequestedAuthnContext = bool.Parse(configuration.GetValueOrDefault(
                                            "SetRequestedAuthnContext",
                                            "false"));
            var setRequestedAuthnContextForElectronicSignature = bool.Parse(configuration.GetValueOrDefault(
                "SetRequestedAuthnContextForElectronicSignature",
                "false"));
            RequestedAuthnContext requestedAuthnContext = null;
            if (setRequestedAuthnContext || (setRequestedAuthnContextForElectronicSignature && authenticateForElectronicSignature))
            {
                requestedAuthnContext = new RequestedAuthnContext();
                // With no further settings this requests comparison exact and the single Password
                // class reference; configuration can supply only one class reference.
                requestedAuthnContext.Comparison = configuration.GetValueOrDefault("RequestedAuthnContextComparison", "exact");
                requestedAuthnContext.AuthenticationContexts.Add(new AuthnContextClassRef(configuration.GetValueOrDefault("RequestedAuthnContext", "urn:oasis:names:tc:SAML:2.0:ac:classes:Password")));
            }

            return requestedAuthnContext;
        }

        /// <summary>
        /// Both output dictionaries are always new and are filled only when certificates are read
        /// from metadata; with GetIdentityProviderCertificatesFromMetadata false they come back
        /// empty, after the optional signature check has run.
        /// </summary>
        public static void ReadConfigurationFromMetadata(Protocol protocol, IStringDictionary configuration, out IStringDictionary commonConfiguration, out IStringDictionary serverConfiguration)
        {
            commonConfiguration = new StringDictionary();
            serverConfiguration = new StringDictionary();

            // The value is handed to XmlReader.Create as an input URI, so it may be a file path or
            // a URL.
            string identityProviderMetadata = configuration.GetValueOrDefault("IdentityProviderMetadata", null);
            if (string.IsNullOrEmpty(identityProviderMetadata))
                throw new ApplicationException("Identity provider metadata cannot be located.");

            var verifyIdentityProviderMetadataSignature = bool.Parse(configuration.GetValueOrDefault(
                "VerifyIdentityProviderMetadataSignature",
                "false"));
            var getIdentityProviderCertificatesFromMetadata = bool.Parse(configuration.GetValueOrDefault(
                "GetIdentityProviderCertificatesFromMetadata",
                "true"));

            // DTDs are ignored, and the null resolver means no external entities or documents are
            // fetched while loading.
            var xmlReaderSettings = new XmlReaderSettings();
            xmlReaderSettings.DtdProcessing = DtdProcessing.Ignore;
            xmlReaderSettings.XmlResolver = null;
            var stream = XmlReader.Create(identityProviderMetadata, xmlReaderSettings);

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(stream);

            if (verifyIdentityProviderMetadataSignature)
            {
                string identityProviderMetadataSignatureCertificateFile = null;
                string secondaryIdentityProviderMetadataSignatureCertificateFile = null;

                // Fix for the setting naming confusions between SAML and OAuth.
                if (protocol == Protocol.SAML)
                {
                    identityProviderMetadataSignatureCertificateFile = configuration
                        .GetValueOrDefault("IdentityProviderMetadataSignatureCertificateFile", null);
                    secondaryIdentityProviderMetadataSignatureCertificateFile = configuration
                        .GetValueOrDefault("SecondaryIdentityProviderMetadataSignatureCertificateFile", null);
                }
                else if (protocol == Protocol.OAuth)
                {
                    identityProviderMetadataSignatureCertificateFile = configuration
                        .GetValueOrDefault("IdentityProviderMetadataSignatureCertificatePath", null);
                    secondaryIdentityProviderMetadataSignatureCertificateFile = configuration
                        .GetValueOrDefault("SecondaryIdentityProviderMetadataSignatureCertificatePath", null);
                }

                // Gathers every configured way of naming verification certificates, primary and
                // secondary, into one collection; the protocol only changes which keys supply the
                // two file settings.
                var identityProviderMetadataSignatureCertificates = Helper.GetCertificates(
                    "identity provider metadata verification",
                    configuration.GetValueOrDefault("IdentityProviderMetadataSignatureCertificates", null),
                    configuration.GetValueOrDefault("IdentityProviderMetadataSignatureCertificate", null),
                    identityProviderMetadataSignatureCertificateFile,
                    configuration.GetValueOrDefault("IdentityProviderMetadataSignatureCertificateSerialNumber", null),
                    configuration.GetValueOrDefault("IdentityProviderMetadataSignatureCertificateThumbprint", null),
                    configuration.GetValueOrDefault("IdentityProviderMetadataSignatureCertificateSubject", null),
                    configuration.GetValueOrDefault("SecondaryIdentityProviderMetadataSignatureCertificate", null),
                    secondaryIdentityProviderMetadataSignatureCertificateFile,
                    configuration.GetValueOrDefault("SecondaryIdentityProviderMetadataSignatureCertificateSerialNumber", null),
                    configuration.GetValueOrDefault("SecondaryIdentityProviderMetadataSignatureCertificateThumbprint", null),
                    configuration.GetValueOrDefault("SecondaryIdentityProviderMetadataSignatureCertificateSubject", null)
                );

                // Throws unless at least one of the gathered certificates verifies the signature
                // on the root element.
                VerifyXMLSignature(xmlDoc.DocumentElement, identityProviderMetadataSignatureCertificates);
            }

            // Read certificates from metadata.
            if (getIdentityProviderCertificatesFromMetadata)
            {
                // The certificates used in signing, in Base64-encoded format with line breaks.
                string base64Certificates;
                ReadCertificatesFromMetadata(xmlDoc, out base64Certificates);

                if (protocol == Protocol.OAuth)
                {
                    // OAuth keeps token signing certificates in the server settings; the other
                    // certificate source keys are set empty, so among these keys only the list
                    // read from metadata has a value.
                    serverConfiguration.Add("TokenSigningCertificates", base64Certificates);
                    serverConfiguration.Add("TokenSigningCertificate", "");
                    serverConfiguration.Add("TokenSigningCertificatePath", "");
                    serverConfiguration.Add("TokenSigningCertificateSerialNumber", "");
                    serverConfiguration.Add("TokenSigningCertificateThumbprint", "");
                    serverConfiguration.Add("TokenSigningCertificateSubject", "");
                    serverConfiguration.Add("SecondaryTokenSigningCertificate", "");
                    serverConfiguration.Add("SecondaryTokenSigningCertificatePath", "");
                    serverConfiguration.Add("SecondaryTokenSigningCertificateSerialNumber", "");
                    serverConfiguration.Add("SecondaryTokenSigningCertificateThumbprint", "");
                    serverConfiguration.Add("SecondaryTokenSigningCertificateSubject", "");
                }
                else
                {
                    // SAML uses the same pattern with the identity provider certificate keys,
                    // placed in the common settings.
                    commonConfiguration.Add("IdentityProviderCertificates", base64Certificates);
                    commonConfiguration.Add("IdentityProviderCertificate", "");
                    commonConfiguration.Add("IdentityProviderCertificateFile", "");
                    commonConfiguration.Add("IdentityProviderCertificateSerialNumber", "");
                    commonConfiguration.Add("IdentityProviderCertificateThumbprint", "");
                    commonConfiguration.Add("IdentityProviderCertificateSubject", "");
                    commonConfiguration.Add("SecondaryIdentityProviderCertificate", "");
                    commonConfiguration.Add("SecondaryIdentityProviderCertificateFile", "");
                    commonConfiguration.Add("SecondaryIdentityProviderCertificateSerialNumber", "");
                    commonConfiguration.Add("SecondaryIdentityProviderCertificateThumbprint", "");
                    commonConfiguration.Add("SecondaryIdentityProviderCertificateSubject", "");
                }
                // Records when the metadata was last read, in UTC, using the sortable
                // yyyy-MM-ddTHH:mm:ss format.
                serverConfiguration.Add("LatestMetadataCheck", DateTime.UtcNow.ToString("s"));
            }
        }

        /// <summary>
        /// Only X509Certificate elements under a KeyDescriptor whose use attribute is signing,
        /// inside the IDPSSODescriptor, are taken; keys with another use value or none are skipped.
        /// </summary>
        private static void ReadCertificatesFromMetadata(XmlDocument xmlDoc, out string certificatesStringMultilineBase64Encoded)
        {
            certificatesStringMultilineBase64Encoded = "";
            var nsMgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsMgr.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:metadata");
            nsMgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            var nodes = xmlDoc.SelectNodes(
                "/saml:EntityDescriptor" +
                "/saml:IDPSSODescriptor" +
                "/saml:KeyDescriptor[@use='signing']" +
                "/ds:KeyInfo" +
                "/ds:X509Data" +
                "/ds:X509Certificate",
                nsMgr);
            int count = 0;
            foreach (XmlNode node in nodes)
            {
                // Parsing and re-exporting in DER form normalises the text, so whitespace inside
                // the element is dropped, and invalid Base64 or certificate data throws here.
                X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(node.InnerText));
                // Certificates are joined by a newline with none at the end: two matches give the
                // first Base64 string, a newline, then the second.
                if (count > 0)
                    certificatesStringMultilineBase64Encoded += "\n";
                certificatesStringMultilineBase64Encoded += Convert.ToBase64String(certificate.Export(X509ContentType.Cert));
                count++;
            }
            // Metadata with no matching certificate is rejected rather than yielding an empty
            // list.
            if (count == 0)
                throw new ApplicationException("The identity provider metadata does not contain any suitable certificates.");
        }

        /// <summary>
        /// Accepts the signature if any one certificate verifies it; an empty collection always
        /// ends in the exception.
        /// </summary>
        private static void VerifyXMLSignature(XmlElement xmlToVerify, X509Certificate2Collection xmlSignatureCertificates)
        {
            bool verified = false;
            foreach (var certificate in xmlSignatureCertificates)
            {
                // Once a certificate succeeds, short-circuit evaluation skips the Verify call for
                // every remaining certificate.
                verified = verified || SAMLMetadataSignature.Verify(xmlToVerify, certificate);
            }
            if (!verified)
                throw new ApplicationException("The metadata signature is invalid.");
        }

        public static string GetSanitizedAssertionForLogging(string samlAssertion)
        {
            // The lazy match ends each element at its first closing tag, so two signatures on one
            // line are redacted separately and the text between them is kept.
            var regex = new Regex(@"<SignatureValue>.*?</SignatureValue>", RegexOptions.IgnoreCase);
            // Remove the signature value from the SAML assertion to maintain a certain level of security.
            samlAssertion = regex.Replace(samlAssertion, @"<SignatureValue>(REDACTED)</SignatureValue>");
            return samlAssertion;
        }
    }
}
