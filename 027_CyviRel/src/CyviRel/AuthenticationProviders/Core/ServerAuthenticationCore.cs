using System;
using System.Xml;
using CyviRel.SamlLoginHelper;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Configuration;
using System.IdentityModel.Tokens;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Security.Claims;
using System.Security.Cryptography;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.IO;
using System.Reflection;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Protocols;
using CyviRel.AuthenticationProviders.Common;
using System.Net.Security;


namespace CyviRel.AuthenticationProviders.Core
{
    /// <summary>
    /// Server-side sign-in. Turns the token a client posts into a dictionary that maps claim names
    /// to values. The configuration decides whether the token is read as SAML or as an ADFS token.
    /// </summary>
    public class ServerAuthenticationCore : IServerAuthentication
    {		
        /// <summary>
        /// Set from the EnableLogging setting on every Validate call, so it follows the
        /// configuration of the latest call. It is passed to the log helpers to decide whether
        /// detailed entries are written.
        /// </summary>
        public bool FullLogging { get; protected set;}
        
        public ServerAuthenticationCore()
		{
		}

        /// <summary>
        /// A claim with several values holds them joined by newlines, e.g. two "role" values "a"
        /// and "b" give "a\nb". Every failure is logged as a warning and rethrown, so callers never
        /// receive a partial result.
        /// </summary>
        public IStringDictionary Validate(IStringDictionary authdata, IStringDictionary configuration)
        {

            // Stays empty when a SAML token decodes to empty text. The required-claims check below
            // still runs on the empty dictionary.
            IStringDictionary authResult = new StringDictionary();

            try
            {

                // Both the authentication data and the configuration are required.
                if (authdata == null || configuration == null)
                {
                    // Thrown inside the try so that missing input is logged like any other failure
                    // before it is rethrown.
                    throw new InvalidDataException();
                }

                // Enable logging
                FullLogging = bool.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());

                // Determine the authentication service
                AuthenticationService authService = CyviRelSamlConfiguration.DetermineAuthenticationService(configuration);

                if (authService == AuthenticationService.SAML)
                {

					// Checked before any token work, so a disabled SAML setup rejects every
					// sign-in instead of validating tokens.
					if (CyviRel.Common.FlaggedFeatures.Server.DisableSAMLAuthentication)
					{
						throw new System.ApplicationException("SAML2 authentication has been deprecated.");
					}

                    // Add digital signature support
					#pragma warning disable CA1416
                    CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
					#pragma warning restore CA1416

                    // Get the SAML response
                    string tokenXMLSecToken = authdata.GetValue("Token");
                    // The token is UTF-8 XML in base64. Text that is not valid base64 throws
                    // FormatException, which is logged and rethrown.
                    string samlResponse = Encoding.UTF8.GetString(Convert.FromBase64String(tokenXMLSecToken));
                    
                    // Parse the SAML response
                    if (!string.IsNullOrEmpty(samlResponse))
                    {
                        // Get certificates
                        X509Certificate2Collection certificates = Helper.GetCertificates(
                            configuration.GetValue("IdentityProviderEntityID"),
                            configuration.GetValueOrDefault("IdentityProviderCertificates", null),
                            configuration.GetValueOrDefault("IdentityProviderCertificate", null),
                            configuration.GetValueOrDefault("IdentityProviderCertificateFile", null),
                            configuration.GetValueOrDefault("IdentityProviderCertificateSerialNumber", null),
                            configuration.GetValueOrDefault("IdentityProviderCertificateThumbprint", null),
                            configuration.GetValueOrDefault("IdentityProviderCertificateSubject", null),
							configuration.GetValueOrDefault("SecondaryIdentityProviderCertificate", null),
							configuration.GetValueOrDefault("SecondaryIdentityProviderCertificateFile", null),
							configuration.GetValueOrDefault("SecondaryIdentityProviderCertificateSerialNumber", null),
							configuration.GetValueOrDefault("SecondaryIdentityProviderCertificateThumbprint", null),
							configuration.GetValueOrDefault("SecondaryIdentityProviderCertificateSubject", null)
						);

                        // Load the SAML response
                        XmlDocument samlResponseXml = SamlHelper.LoadSamlResponse(samlResponse);

                        // Parse the response
                        if (configuration.GetValueOrDefault("TokenType", "") == "SAMLv11")
                        {
                            // TokenType must be exactly "SAMLv11" to select this path. Any other
                            // value, or none at all, selects SAML 2.0 parsing, which also checks
                            // the issuer and the audience.
                            authResult = ParseSAMLv11Response(samlResponseXml, certificates);
                        }
                        else
                        {
                            authResult = ParseSAMLv20Response(
                                samlResponseXml,
                                configuration.GetValue("IdentityProviderEntityID"),
                                configuration.GetValue("ServiceProviderEntityID"),
                                certificates);
                        }

                        // Get the account name and possible domain name
                        string accountClaim = configuration.GetValue("AccountClaim");
                        // Optional settings, passed on as null when not configured.
                        string accountClaim2 = configuration.GetValueOrDefault("AccountClaim2", null);
                        string domainClaim = configuration.GetValueOrDefault("DomainClaim", null);

                        // Log the begin parse...
                        Helper.LogClaims(configuration, authResult, "Trusted claims");

                        // Process account name
                        Helper.ProcessAccountName(configuration, FullLogging, authResult, accountClaim, domainClaim, accountClaim2, null);
                    }
                }
                else if (authService == AuthenticationService.ADFS)
                {
                    // In a method of its own, so the SAML path runs where the WIF token handlers are absent (Mono).
                    ValidateADFSToken(authdata, configuration, authResult);
                }
                else
                {
                    // Reached when DetermineAuthenticationService yields neither SAML nor ADFS.
                    throw new NotSupportedException();
                }

                // Validate required claims
                if (!(Helper.ValidateRequiredClaims(configuration, authResult)))
                    throw new Exception("The required claims are not satisfied.");
            }
            catch (Exception e)
            {
                // Rethrown with throw; so callers see the original exception type and stack.
                Helper.WriteToApplicationLog("Validating the authentication data failed:\n\n" + e, EventLogEntryType.Warning, FullLogging);
                throw;
            }

            // Written only after every check, including the required claims, has passed.
            Helper.LogStringDictionary("Authentication result", authResult, FullLogging);
            return authResult;
        }

        /// <summary>
        /// Only SAML can be configured from metadata. For ADFS all three outputs are null, and the
        /// client configuration is null in both cases.
        /// </summary>
        public void UpdateConfigurationFromMetadata(IStringDictionary configuration, out IStringDictionary commonConfiguration, out IStringDictionary clientConfiguration, out IStringDictionary serverConfiguration)
        {
            // Determine the authentication service
            AuthenticationService authService = CyviRelSamlConfiguration.DetermineAuthenticationService(configuration);

            if (authService == AuthenticationService.SAML)
            {
				if (CyviRel.Common.FlaggedFeatures.Server.DisableSAMLAuthentication)
				{
					throw new System.ApplicationException("SAML2 authentication has been deprecated.");
				}
                SamlHelper.ReadConfigurationFromMetadata(Protocol.SAML, configuration, out commonConfiguration, out serverConfiguration);
                clientConfiguration = null;
            }
            else
            {
                // ADFS doesn't support automatic configuration from metadata
                commonConfiguration = null;
                clientConfiguration = null; 
                serverConfiguration = null; 
            }
        }

        #region Private methods

        /// <summary>
        /// Validates an AD FS token with the WIF token handlers and adds its claims to authResult.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ValidateADFSToken(IStringDictionary authdata, IStringDictionary configuration, IStringDictionary authResult)
        {

                // Required configuration
                string adfsRPID = configuration.GetValueOrDefault("RPID", "http://m-files.com/MFServer");
                // With the empty default subject, TrustedIssuerNameRegistry rejects every
                // token, so ADFSCertSubject is required in practice.
                string adfsCertSubject = configuration.GetValueOrDefault("ADFSCertSubject", "");
                // An empty thumbprint turns the thumbprint check in TrustedIssuerNameRegistry
                // off.
                string adfsCertThumbprint = Helper.CleanUpCertificateSNOrThumbprint(configuration.GetValueOrDefault("ADFSCertThumbprint", ""), true, true);

                // Get the SAML response
                string adfsToken = authdata.GetValue("Token");

                // Create SAML2 Security Token Handler
                var strHandler = new SecurityTokenHandlerCollection(new SecurityTokenHandler[] { new SamlSecurityTokenHandler(), new CyviRelSaml2SecurityTokenHandler() });
                // A fresh restriction, so the relying-party identifier added below is the only
                // accepted audience. A malformed RPID value makes new Uri throw
                // UriFormatException.
                strHandler.Configuration.AudienceRestriction = new System.IdentityModel.Tokens.AudienceRestriction();


                // Allow the relying party identifier as the audience
                strHandler.Configuration.AudienceRestriction.AllowedAudienceUris.Add(new Uri(adfsRPID));

                // Must be PeerOrChainTrust - otherwise the subject name will not match any further.
                if (strHandler.Configuration.CertificateValidationMode != X509CertificateValidationMode.PeerOrChainTrust)
						throw new ApplicationException("CertificateValidationMode is not 'PeerOrChainTrust'.");

                // Set issuer name registry holding the certificate validation logic
                TrustedIssuerNameRegistry trustedIssuerRegistry = new TrustedIssuerNameRegistry(adfsCertSubject, adfsCertThumbprint);
					// The registry decides whether the signing certificate is accepted. When it
					// throws, ValidateToken fails.
					strHandler.Configuration.IssuerNameRegistry = trustedIssuerRegistry;
                
                // DTD processing is prohibited, so parsing the token cannot load document type
                // definitions or expand their entities.
                SecurityToken SAMLSecurityToken = strHandler.ReadToken(new XmlTextReader(new StringReader(adfsToken)) { DtdProcessing = DtdProcessing.Prohibit });
                // ValidateToken throws when the signature, audience, issuer or time checks
                // fail. Only the first identity it returns is used.
                var ClaimsPrincipal = new ClaimsPrincipal(strHandler.ValidateToken(SAMLSecurityToken).First());


                // Repeated claim types are merged into one entry with newline-separated
                // values, the same as in the SAML parsers.
                foreach (var claim in ClaimsPrincipal.Claims)
                {
                    if (authResult.Contains(claim.Type))
                        authResult[claim.Type] += "\n" + claim.Value;
                    else
                        authResult.Add(claim.Type, claim.Value);
                }

                Helper.LogClaims(configuration, authResult, "Trusted claims");
        }


        /// <summary>
        /// Parses the SAML v1.1 response, verifies the SAML assertion signature, and extracts the SAML v1.1 assertion
        /// from the SAML response.
        /// </summary>
        /// <param name="samlResponseXml">The SAML response containing the signed SAML assertion.</param>
        /// <param name="certificates">A list of certificates to use in validating the digital signature.</param>
        /// <returns>An authentication result containing the authenticated useranme and the SAML assertion attributes.</returns>
        private IStringDictionary ParseSAMLv11Response(XmlDocument samlResponseXml, X509Certificate2Collection certificates)
        {
            // Claims from all attribute statements are merged. Values with the same attribute name
            // are joined with newlines.
            IStringDictionary authResult = new StringDictionary();

            // The document element itself is treated as the assertion, not as a response that
            // wraps one.
            XmlElement samlAssertionXmlElement = samlResponseXml.DocumentElement;

            // Verify the SAML v1.1 assertion
            VerifySAMLv11Assertion(samlAssertionXmlElement, certificates);

            // Parse the assertion
            ComponentSpace.SAML.Assertions.Assertion samlAssertion = new ComponentSpace.SAML.Assertions.Assertion(samlAssertionXmlElement);

            //Check whether the assertion can be used.
            if (!samlAssertion.Conditions.IsWithinTimePeriod())
            {
                throw new ApplicationException("The SAML v1.1 assertion cannot be accepted because the current UTC time is not within the \"not before\" and \"not on or after\" period specified in the SAML assertion.");
            }

            // Parse the SAML v1.1 assertion
            foreach (ComponentSpace.SAML.Assertions.AttributeStatement attributeStatement in samlAssertion.GetAttributeStatements())
            {
                foreach (ComponentSpace.SAML.Assertions.Attribute attribute in attributeStatement.Attributes)
                {
                    foreach (ComponentSpace.SAML.Assertions.AttributeValue attributeValue in attribute.Values)
                    {
                        if (authResult.Contains(attribute.Name))
                            authResult[attribute.Name] += "\n" + attributeValue.Value.ToString();
                        else
                            authResult.Add(attribute.Name, attributeValue.Value.ToString());
                    }
                }
            }

            return authResult;
        }

        private IStringDictionary ParseSAMLv20Response(XmlDocument samlResponseXml, string idpEntityID, string spEntityID, X509Certificate2Collection certificates)
        {
            IStringDictionary authResult = new StringDictionary();

            //Extract and verify the SAML v2.0 assertion
            SAMLAssertion samlAssertion = ExtractAndVerifySamlAssertion(new SAMLResponse(samlResponseXml.DocumentElement), idpEntityID, spEntityID, certificates, FullLogging);

            //Parse the SAML v2.0 assertion
            foreach (AttributeStatement attributeStatement in samlAssertion.GetAttributeStatements())
            {
                // Encrypted attributes are not read, so they never appear in the result.
                foreach (SAMLAttribute attribute in attributeStatement.GetUnencryptedAttributes())
                {
                    foreach (AttributeValue attributeValue in attribute.Values)
                    {
                        if (authResult.Contains(attribute.Name))
                            authResult[attribute.Name] += "\n" + attributeValue.Data.ToString();
                        else
                            authResult.Add(attribute.Name, attributeValue.Data.ToString());
                    }
                }
            }
            return authResult;
        }


        /// <summary>
        /// Verify the SAML v1.1 assertion.
        /// </summary>
        /// <param name="assertionXmlElement">The SAML v1.1 assertion XML element.</param>
        /// <param name="certificates">A list of certificates to use in validating the digital signature.</param>
        private void VerifySAMLv11Assertion(XmlElement assertionXmlElement, X509Certificate2Collection certificates)
        {
            // An unsigned assertion is rejected before any certificate is tried.
            if (!ComponentSpace.SAML.Assertions.AssertionSignature.IsSigned(assertionXmlElement))
            {
                throw new Exception("The SAML v1.1 assertion is not signed.");
            }

            // Certificates are tried in order, and the first one that verifies wins. An exception
            // from an earlier certificate moves on to the next one. With an empty collection the
            // loop does not run, and the assertion is rejected as not valid.
            bool verified = false;
            for (int index = 0; index < certificates.Count; ++index)
            {
                X509Certificate2 certificate = certificates[index];

                try
                {
                    verified = ComponentSpace.SAML.Assertions.AssertionSignature.Verify(assertionXmlElement, certificate);

                    if (verified)
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    // Only the exception from the last certificate is rethrown; exceptions from
                    // earlier ones are discarded.
                    if (index == (certificates.Count - 1))
                    {
                        throw;
                    }
                }
            }

            if (!verified)
            {
                throw new Exception("The SAML v1.1 assertion is not valid.");
            }
        }
        

        /// <summary>
        /// Event handler that resolves a requested assembly.
        /// The assembly is loaded from the directory of the executing assembly if present there.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Get dll path
            string dllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllName = args.Name.Substring(0, args.Name.IndexOf(","));

            // Assess filename
            string filename = Path.Combine(dllPath, dllName + ".dll");
            if (File.Exists(filename))
            {
                return Assembly.LoadFrom(filename);
            }
            return Assembly.GetExecutingAssembly().FullName == args.Name ? Assembly.GetExecutingAssembly() : null;
        }

        /// <summary>
        /// Extracts a SAML assertion from the SAML response, carries out validity checks, and processes it.
        /// </summary>
        /// <param name="samlResponse">A SAML response containing a SAML assertion.</param>
        /// <param name="idpEntityID">The entity ID of the identity provider.</param>
        /// <param name="spEntityID">The entity ID of the service provider.</param>
        /// <param name="certificates">The certificates of the identity provider.</param>
        /// <param name="fullLogging">Whether to write detailed log entries.</param>
        /// <returns>A SAML assertion.</returns>
        private static SAMLAssertion ExtractAndVerifySamlAssertion(SAMLResponse samlResponse, string idpEntityID, string spEntityID, X509Certificate2Collection certificates, bool fullLogging)
        {
            //Sanitise the assertion before logging.
            string sanitisedResponseMessage = SamlHelper.GetSanitizedAssertionForLogging(samlResponse.ToString());
            // Logged before the issuer check, so that with full logging on, a rejected response
            // can still be seen in the log. Only sanitised text is written.
            Helper.WriteToApplicationLog(
                string.Format("Extracting a SAML assertion from the following SAML response:\n\n{0}", sanitisedResponseMessage),
                EventLogEntryType.Information, fullLogging);

            // Ensure the issuer in the SAML response is the identity provider.
            if (samlResponse.Issuer.NameIdentifier != idpEntityID)
                throw new ApplicationException(String.Format("The issuer of the SAML response, {0}, does not match the entity ID of the configured identity provider.", samlResponse.Issuer.NameIdentifier));

            // Ensure the SAML response contains a digitally signed SAML assertion.
            // Multiple certificates may be tried; an exception is thrown only
            // when the last certificate fails.
            SAMLAssertion samlAssertion = null;
            // Same pattern as the v1.1 loop: the first certificate that yields a signed assertion
            // wins. An exception from the last certificate is wrapped and thrown.
            for (int i = 0; i < certificates.Count; ++i)
            {
                var cert = certificates[i];
                try
                {
                    samlAssertion = samlResponse.GetSignedAssertion(cert);
                }
                catch (Exception ex)
                {
                    if (i == (certificates.Count - 1))
                    {
                        throw new ApplicationException("The SAML assertion could not be verified with any of the specified certificates.", ex);
                    }
                    // else continue the loop
                }
                // If the assertion was successfully verified, break out of the loop.
                if (samlAssertion != null)
                    break;
            }

            // Covers an empty certificate collection and the case where no certificate yielded an
            // assertion, even though none threw.
            if (samlAssertion == null)
                throw new ApplicationException("The SAML assertion is not a valid digitally signed assertion.");

            // Sanitise the assertion before logging.
            string sanitisedAssertionMessage = SamlHelper.GetSanitizedAssertionForLogging(samlAssertion.ToString());
            Helper.WriteToApplicationLog(string.Format("Extracted a SAML assertion for validation:\n\n{0}", sanitisedAssertionMessage), EventLogEntryType.Information, fullLogging);

            // Check the validity conditions.

            // Determine whether the service provider is allowed.
            if (!IsAudienceRestrictionValid(samlAssertion, spEntityID))
                throw new ApplicationException(string.Format("The SAML assertion cannot be accepted because the service provider \"{0}\" is not included in the allowed audiences of the SAML assertion.", spEntityID));

            // Determine whether the assertion is within its validity period.
            if (!samlAssertion.Conditions.IsWithinTimePeriod())
                throw new ApplicationException("The SAML assertion cannot be accepted because the current UTC time is not within the \"not before\" and \"not on or after\" period specified in the SAML assertion.");

            // Logged only after both the audience check and the time check have passed.
            Helper.WriteToApplicationLog(string.Format("The SAML assertion passed validity checks:\n\n{0}", sanitisedAssertionMessage), EventLogEntryType.Information, fullLogging);

            return samlAssertion;
        }

        /// <summary>
        /// Determines whether the service provider is in the list of allowed service providers (audiences).
        /// </summary>
        /// <param name="samlAssertion">The SAML assertion.</param>
        /// <param name="spEntityID">The service provider entity ID configured for the service provider.</param>
        /// <returns>True if the service provider is in the list of allowed service providers; otherwise false.</returns>
        private static bool IsAudienceRestrictionValid(SAMLAssertion samlAssertion, string spEntityID)
        {
            // Iterate around the conditions in the assertion.
            for (int i = 0; i < samlAssertion.Conditions.ConditionsList.Count; i++)
            {
                // Get the next condition.
                ICondition condition = samlAssertion.Conditions.ConditionsList[i];

                // Check for an audience restriction condition.
                if (condition.ToString().Equals("ComponentSpace.SAML2.Assertions.AudienceRestriction"))
                {
                    // Iterate around the audiences in the audience restriction.
                    foreach (Audience audience in ((ComponentSpace.SAML2.Assertions.AudienceRestriction)condition).Audiences)
                    {
                        // Is our entity ID listed?
                        if (audience.URI.Equals(spEntityID))
                        {
                            // The SAML response is valid for our service provider.
                            return true;
                        }
                    }
                }
            }

            // Otherwise false.
            return false;
        }

        #endregion

    }

}
