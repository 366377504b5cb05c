/*
 * Validates OAuth access tokens sent to the server and turns their claims into a string
 * dictionary; it also builds configuration from an OpenID Provider's published metadata. Validate
 * reads its settings from the configuration dictionary. It then either checks a JWT locally
 * against signing keys, issuer, audience and lifetime, or sends an opaque token to the user info
 * endpoint. Both paths put the claims into result and then run ValidateClaims.
 * UpdateConfigurationFromMetadata wraps ReadConfigurationFromMetadata, which downloads the
 * metadata and key set, picks a provider from the host, and fills common, client and server
 * dictionaries. The metadata and key JSON are stored under the same keys Validate later reads.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using System.Net.Http;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System.Security.Cryptography.X509Certificates;
using System.Security.Claims;
using System.Text;
using CyviRel.SamlLoginHelper;
using System.Reflection;
using Newtonsoft.Json;

namespace CyviRel.AuthenticationProviders.OAuth
{
    /// <summary>
    /// Holds no fields: every method reads what it needs from the dictionaries passed in, so one
    /// instance can serve any number of calls.
    /// </summary>
    public class ServerAuthentication : IServerAuthentication
	{
		/// <summary>
		/// Client is chosen only when authdata's AuthType is exactly "Client" (case-sensitive); a
		/// missing entry or any other value gives User. Client tokens use the TechnicalCredential*
		/// settings for issuer, audience and claim checks.
		/// </summary>
		enum AuthType
		{
			User,
			Client
		}

		/// <summary>
		/// Chosen from the metadata URI's host in ReadConfigurationFromMetadata, and it decides the
		/// default scope, token type and account claim. Generic is the fallback when no host rule
		/// matches.
		/// </summary>
		enum IdentityProvider
		{
			Generic,
			AzureAD,
			Centrify,
			Okta,
			Google,
			CyviRel
		}

		public ServerAuthentication()
		{
		}

		/// <summary>
		/// Returns the claims of an accepted token, keyed by claim name. Any failure is logged and
		/// rethrown, so a caller never receives a partial result. Null authdata or configuration
		/// throws InvalidDataException.
		/// </summary>
		public IStringDictionary Validate(IStringDictionary authdata, IStringDictionary configuration)
		{
			IStringDictionary result = new StringDictionary();
			bool enableLogging = false;

            try
            {
                if (authdata == null || configuration == null)
                {
                    throw new InvalidDataException();
                }

                // bool.Parse accepts only true/false in any case. Any other EnableLogging value
                // throws here, while enableLogging is still false, so the outer catch logs with
                // logging off.
                enableLogging = bool.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());

                string password = string.Empty;
                // Net effect on the caller's authdata: an empty Password entry is dropped, and a
                // non-empty one is removed and added back with the same value.
                if (authdata.Contains("Password"))
                {
                    password = authdata.GetValue("Password");
                    authdata.Remove("Password");
                }
                if (!string.IsNullOrEmpty(password))
                {
                    authdata.Add("Password", password);
                }

                // An empty value falls back to "opaque" just like a missing one. So only "JWT" in
                // any case selects local validation, and any other value is rejected at the end of
                // the method.
                string accessTokenType = configuration.GetValueOrDefault("AccessTokenType", "opaque");
				if (string.IsNullOrEmpty(accessTokenType))
				{
					accessTokenType = "opaque";
				}
                string accessToken = authdata.GetValue("Token");

                Common.Helper.WriteToApplicationLog(string.Format("OAuth\n\nValidating {0} token.", accessTokenType), System.Diagnostics.EventLogEntryType.Information, enableLogging);

				AuthType authtype;
                if (authdata.GetValueOrDefault("AuthType", null) == "Client")
                {
					authtype = AuthType.Client;
                    Common.Helper.WriteToApplicationLog("OAuth\n\nValidating token for client.", System.Diagnostics.EventLogEntryType.Information, enableLogging);
				}
                else
                {
					authtype = AuthType.User;
                    Common.Helper.WriteToApplicationLog("OAuth\n\nValidating token for user.", System.Diagnostics.EventLogEntryType.Information, enableLogging);
				}

                OpenIdConnectConfiguration openIdConnectConfiguration;
                // Metadata JSON stored by ReadConfigurationFromMetadata supplies the issuer and
                // user info endpoint. Without it, an empty configuration is filled from the
                // individual settings below.
                string openIDProviderMetadataJson = configuration.GetValueOrDefault("OpenIDProviderMetadataJson", null);
                if (!string.IsNullOrEmpty(openIDProviderMetadataJson))
                {
                    openIdConnectConfiguration = new OpenIdConnectConfiguration(openIDProviderMetadataJson);
                }
                else
                {
                    openIdConnectConfiguration = new OpenIdConnectConfiguration();
                }

				if (string.Compare(accessTokenType, "JWT", StringComparison.InvariantCultureIgnoreCase) == 0)
				{
                    #region Validate the token sent by the client

					string token = accessToken;
					var handler = new JwtSecurityTokenHandler();

					// This decode-and-log step is diagnostic only. Claims are read without
					// checking the signature, and a decoding failure just logs a warning;
					// acceptance is decided by ValidateToken further down.
					if (handler.CanReadToken(token))
					{
						Common.Helper.WriteToApplicationLog("OAuth\n\nThe JWT token is well formed.", System.Diagnostics.EventLogEntryType.Information, enableLogging);

						try
						{
							var unverifiedJwt = handler.ReadJwtToken(token);

							IStringDictionary unverifiedClaims = new StringDictionary();
                            AddClaimsToStringDictionary(unverifiedJwt, unverifiedClaims);

                            Common.Helper.LogClaims(configuration, unverifiedClaims, "OAuth\n\nUnverified claims (before token validation)");
						}
						catch (Exception ex)
						{
							Common.Helper.WriteToApplicationLog(string.Format("OAuth\n\nDecoding the JWT token failed:\n\n{0}", ex.Message), System.Diagnostics.EventLogEntryType.Warning, enableLogging);
						}
					}
					else
					{
						Common.Helper.WriteToApplicationLog("OAuth\n\nThe JWT token is NOT well formed.", System.Diagnostics.EventLogEntryType.Information, enableLogging);
					}

					// The issuer from metadata wins over the Issuer setting. When
					// MultitenantConfiguration is true, the Issuer setting replaces it regardless,
					// and becomes null if that setting is absent.
					if (string.IsNullOrEmpty(openIdConnectConfiguration.Issuer))
					{
						openIdConnectConfiguration.Issuer = configuration.GetValueOrDefault("Issuer", null);
					}
                    if (bool.Parse(configuration.GetValueOrDefault("MultitenantConfiguration", "false").ToLowerInvariant()))
                    {
                        openIdConnectConfiguration.Issuer = configuration.GetValueOrDefault("Issuer", null);
                    }

                    // In consent mode, user tokens skip issuer validation, and the result gets the
                    // MFInternalConsentValidation marker so the caller can tell. Client tokens
                    // never use consent mode and always validate the issuer, against
                    // TechnicalCredentialIssuer when that is set.
                    bool forConsent = configuration.GetValueOrDefault("MFInternalConsentValidation", null) == "ForConsent";
                    bool validateIssuer = !forConsent;

                    if (authtype == AuthType.Client)
					{
                        forConsent = false;
                        validateIssuer = true;

                        string technicalCredentialIssuer = configuration.GetValueOrDefault("TechnicalCredentialIssuer", null);
                        if (!string.IsNullOrEmpty(technicalCredentialIssuer))
                        {
                            openIdConnectConfiguration.Issuer = technicalCredentialIssuer;
                        }
                    }

                    // Keys come from the JWKS JSON whenever that setting is non-empty.
                    // Certificates are used only when it is empty, each wrapped as an
                    // X509SecurityKey, so a configured key set wins even if certificate settings
                    // also exist.
                    IEnumerable<SecurityKey> tokenSigningKeys = null;

					string openIDProviderSigningKeysJson = configuration.GetValueOrDefault("OpenIDProviderSigningKeysJson", null);
					if (!string.IsNullOrEmpty(openIDProviderSigningKeysJson))
					{
						var jsonWebKeySet = new JsonWebKeySet(openIDProviderSigningKeysJson);
						openIdConnectConfiguration.JsonWebKeySet = jsonWebKeySet;
						tokenSigningKeys = openIdConnectConfiguration.JsonWebKeySet.GetSigningKeys();
					}

					if (tokenSigningKeys == null)
					{
						var tokenSigningCertificates = Common.Helper.GetCertificates("token signing", 
                            configuration.GetValueOrDefault("TokenSigningCertificates", null), 
                            configuration.GetValueOrDefault("TokenSigningCertificate", null), 
                            configuration.GetValueOrDefault("TokenSigningCertificatePath", null), 
                            configuration.GetValueOrDefault("TokenSigningCertificateSerialNumber", null), 
                            configuration.GetValueOrDefault("TokenSigningCertificateThumbprint", null), 
                            configuration.GetValueOrDefault("TokenSigningCertificateSubject", null), 
                            configuration.GetValueOrDefault("SecondaryTokenSigningCertificate", null), 
                            configuration.GetValueOrDefault("SecondaryTokenSigningCertificatePath", null), 
                            configuration.GetValueOrDefault("SecondaryTokenSigningCertificateSerialNumber", null), 
                            configuration.GetValueOrDefault("SecondaryTokenSigningCertificateThumbprint", null), 
                            configuration.GetValueOrDefault("SecondaryTokenSigningCertificateSubject", null));

						tokenSigningKeys = new List<SecurityKey>();
						foreach (var certificate in tokenSigningCertificates)
						{
							((List<SecurityKey>)tokenSigningKeys).Add(new X509SecurityKey(certificate));
						}
					}

					// User tokens accept Audience and/or Audience2, else ClientID, else get no
					// audience check. Client tokens require TechnicalCredentialAudience and fail
					// before validation without it. Example: Audience "api" and Audience2 "app"
					// accept a token whose aud is either one.
					bool validateAudience = false;
					List<string> acceptableAudiences = new List<string>();
					if (authtype == AuthType.User)
					{
						if (configuration.Contains("Audience") || configuration.Contains("Audience2"))
						{
							if (configuration.Contains("Audience"))
							{
								acceptableAudiences.Add(configuration.GetValue("Audience"));
							}
							if (configuration.Contains("Audience2"))
							{
								acceptableAudiences.Add(configuration.GetValue("Audience2"));
							}

							validateAudience = true;
						}
						else if (configuration.Contains("ClientID"))
						{
							// To support some legacy configurations
							acceptableAudiences.Add(configuration.GetValue("ClientID"));

							validateAudience = true;
						}
						else
						{
							validateAudience = false;
						}
					}
					else if (authtype == AuthType.Client)
					{
						validateAudience = true;

						if (configuration.Contains("TechnicalCredentialAudience"))
						{
							acceptableAudiences.Add(configuration.GetValue("TechnicalCredentialAudience"));
						}
						else
						{
							throw new ApplicationException("Audience for client authentication has not been specified. Check the \"TechnicalCredentialAudience\" setting.");
						}
					}
					else
					{
						throw new ApplicationException(string.Format("Unhandled AuthType {0}.", authtype));
					}

					// A signature is required, and lifetime is checked with a 5-minute tolerance,
					// so a token that expired 4 minutes ago still passes. ValidIssuer may be null
					// when neither metadata nor settings supply it.
					TokenValidationParameters parameters = new TokenValidationParameters() 
                    {
                        ValidateIssuer = validateIssuer,
                        ValidIssuer = openIdConnectConfiguration.Issuer,
						ValidateIssuerSigningKey = false,
						IssuerSigningKeys = tokenSigningKeys,

						RequireSignedTokens = true,

						ValidateLifetime = true,
						ClockSkew = TimeSpan.FromMinutes(5),

						ValidateAudience = validateAudience,
						ValidAudiences = acceptableAudiences,
					};

					JwtSecurityToken jwt;
					try
					{
						SecurityToken validatedToken = null;
						// Any validation failure (signature, expiry, issuer or audience) is
						// wrapped in one ApplicationException, with the original as inner
						// exception for the log.
						handler.ValidateToken(token, parameters, out validatedToken);
						jwt = validatedToken as JwtSecurityToken;
					}
					catch (Exception ex)
					{
						throw new ApplicationException("The JWT token did not pass validation.", ex);
					}

					#endregion

                    // Claims enter result only after successful validation. Repeated claim types
                    // get numbered suffixes (see AddClaimsToStringDictionary), which matters for
                    // the roles check in ValidateClaims.
                    AddClaimsToStringDictionary(jwt, result);
                    
                    ValidateClaims(authtype, configuration, result);

                    if (forConsent)
                    {
                        result.Add("MFInternalConsentValidation", "ForConsent");
                    }
                }
                else if (string.Compare(accessTokenType, "opaque", StringComparison.InvariantCultureIgnoreCase) == 0)
				{
                    // As with the issuer, the endpoint comes from metadata first and then from the
                    // setting. Having neither is a configuration error.
                    if (string.IsNullOrEmpty(openIdConnectConfiguration.UserInfoEndpoint))
                    {
                        openIdConnectConfiguration.UserInfoEndpoint = configuration.GetValueOrDefault("UserInfoEndpoint", null);
                    }
                    if (string.IsNullOrEmpty(openIdConnectConfiguration.UserInfoEndpoint))
                    {
                        throw new InvalidDataException("The configuration value \"UserInfoEndpoint\" is missing or invalid. It is required when \"AccessTokenType\" is \"opaque\" or not specified. Alternatively, you may want to set \"AccessTokenType\" to \"JWT\", in which case \"UserInfoEndpoint\" is not required.");
                    }

                    // The token goes in the query string only when this option is true, and
                    // otherwise as a Bearer Authorization header. Example: an endpoint ending
                    // "userinfo?tenant=a" with the option on becomes
                    // "userinfo?tenant=a&access_token=" plus the escaped token.
                    bool sendAccessTokenAsUriQueryParameter = bool.Parse(configuration.GetValueOrDefault("UserInfoEndpoint.SendAccessTokenAsUriQueryParameter", "false"));
                    string userInfoEndpointAccessTokenQueryParameterName = configuration.GetValueOrDefault("UserInfoEndpoint.AccessTokenQueryParameterName", "access_token");
                    string userInfoEndpointAccessToken = authdata.GetValue("Token");

                    string requestUri = openIdConnectConfiguration.UserInfoEndpoint;

                    string querySeparator = "?";
                    if (requestUri.Contains("?"))
                    {
                        querySeparator = "&";
                    }

                    if (sendAccessTokenAsUriQueryParameter)
                    {
                        requestUri += querySeparator;
                        requestUri += Uri.EscapeDataString(userInfoEndpointAccessTokenQueryParameterName) + "=" + Uri.EscapeDataString(userInfoEndpointAccessToken);
                    }

					// ServicePointManager.SecurityProtocol is process-wide, so this also affects
					// every later connection in the app domain, not only this request.
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
					var request = WebRequest.Create(requestUri) as HttpWebRequest;
					request.ContentType = "application/x-www-form-urlencoded";
					request.Method = "GET";
                    if (!sendAccessTokenAsUriQueryParameter)
                    {
                        request.Headers.Add("Authorization", "Bearer " + userInfoEndpointAccessToken);
                    }
					request.Accept = "application/json";

                    Common.Helper.WriteToApplicationLog(string.Format("OAuth\n\nRequesting user information from the user info endpoint:\n\n{0}", openIdConnectConfiguration.UserInfoEndpoint), System.Diagnostics.EventLogEntryType.Information, enableLogging);

					string responseText = "";
                    try
                    {
                        // The whole body is read as UTF-8 text before the stream is disposed; it
                        // is logged and then parsed as claims below.
                        using (var responseStream = ((HttpWebResponse)request.GetResponse()).GetResponseStream())
                        {
                            var streamReader = new StreamReader(responseStream, new UTF8Encoding(false));
                            responseText = streamReader.ReadToEnd();
                            streamReader.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // For HTTP error statuses the WebException carries the response, and its
                        // WWW-Authenticate header can state why the token was refused, so it is
                        // logged. Every exception here is rethrown as ApplicationException with
                        // the original inside.
                        var webResponse = (ex as WebException)?.Response;
                        if (webResponse != null && webResponse.SupportsHeaders)
                        {
                            string wwwAuthenticate = "WWW-Authenticate";
                            
                            var authHeaderValues = webResponse.Headers.GetValues(wwwAuthenticate);
                            if (authHeaderValues != null)
                            {
                                string wwwAuthenticateHeader = wwwAuthenticate + ": " + string.Join(", ", authHeaderValues);
                                Common.Helper.WriteToApplicationLog("OAuth\n\nError from the user info endpoint:\n\n" + ex.Message + "\n" + wwwAuthenticateHeader, System.Diagnostics.EventLogEntryType.Warning, enableLogging);
                            }
                        }

                        throw new ApplicationException("Getting the claims of the authenticated user from the user info endpoint failed:\n" + ex.Message, ex);
                    }

                    Common.Helper.WriteToApplicationLog(string.Format("OAuth\n\nResponse from the user info endpoint:\n\n{0}", responseText), System.Diagnostics.EventLogEntryType.Information, enableLogging);

                    // Each key/value entry from the parsed response becomes a claim, and then goes
                    // through the same ValidateClaims checks as the JWT path.
                    var unverifiedClaims = OAuthHelper.DeserializeObject(responseText);
					foreach (var item in unverifiedClaims)
					{
						result.Add(item.Key, item.Value);
					}

                    ValidateClaims(authtype, configuration, result);
                }
                else
                {
                    throw new ApplicationException(string.Format("The specified token type \"{0}\" is not supported. Check the \"AccessTokenType\" setting.", accessTokenType));
                }
            }
			catch (Exception ex)
			{
				// Logs the full exception text, including inner exceptions. It then rethrows with
				// a bare throw, which keeps the original stack trace for the caller.
				Common.Helper.WriteToApplicationLog("OAuth\n\nValidating the authentication data failed:\n\n" + ex, System.Diagnostics.EventLogEntryType.Warning, enableLogging);
				throw;
			}

            // Reached only on success, so the logged result is always the returned one.
            Common.Helper.LogStringDictionary("OAuth\n\nAuthentication result", result, enableLogging);

			return result;
		}

        /// <summary>
        /// Keeps every claim even when a type repeats. The first occurrence keeps its name and
        /// later ones take the lowest free _N suffix starting at 2. Example: three "groups" claims
        /// become "groups", "groups_2" and "groups_3". Keys already in result count as taken too.
        /// </summary>
        private static void AddClaimsToStringDictionary(JwtSecurityToken jwt, IStringDictionary result)
        {
            foreach (var claim in jwt.Claims)
            {
                if (!result.Contains(claim.Type))
                {
                    result.Add(claim.Type, claim.Value);
                }
                else
                {
                    int i = 2;
                    while (result.Contains(claim.Type + "_" + i.ToString()))
                    {
                        i++;
                    }

                    result.Add(claim.Type + "_" + i.ToString(), claim.Value);
                }
            }
        }

        /// <summary>
        /// Public entry point that logs and rethrows any failure. The EnableLogging parse sits
        /// outside the try, so a bad value throws without being logged.
        /// </summary>
        public void UpdateConfigurationFromMetadata(IStringDictionary configuration, out IStringDictionary commonConfiguration, out IStringDictionary clientConfiguration, out IStringDictionary serverConfiguration)
        {
            bool enableLogging = bool.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());

            try
            {
                ReadConfigurationFromMetadata(configuration, out commonConfiguration, out clientConfiguration, out serverConfiguration);
            }
            catch (Exception ex)
            {
                Common.Helper.WriteToApplicationLog("OAuth\n\nUpdating configuration from the OpenID Provider metadata failed:\n\n" + ex, System.Diagnostics.EventLogEntryType.Warning, enableLogging);
                throw;
            }
        }

		/// <summary>
		/// Creates all three dictionaries first, and the Store helpers then add to them. On the XML
		/// metadata path the SAML helper fills common and server settings and clientConfiguration
		/// becomes null; otherwise all three come back non-null.
		/// </summary>
		private static void ReadConfigurationFromMetadata(IStringDictionary configuration, out IStringDictionary commonConfiguration, out IStringDictionary clientConfiguration, out IStringDictionary serverConfiguration)
		{
			commonConfiguration = new StringDictionary();
			clientConfiguration = new StringDictionary();
			serverConfiguration = new StringDictionary();

			bool enableLogging = bool.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());

			string identityProviderMetadata = configuration.GetValueOrDefault("IdentityProviderMetadata", null);
			if (string.IsNullOrEmpty(identityProviderMetadata))
			{
				throw new ApplicationException("OpenID Provider metadata URI has not been specified. Check the \"IdentityProviderMetadata\" setting.");
			}

			// GetStringAsync(...).Result blocks until the download finishes. A failure surfaces as
			// an AggregateException wrapping the HTTP error, which is logged with the URI and
			// rethrown.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			var client = new HttpClient();

			string metadataJSON;
			try
			{
				metadataJSON = client.GetStringAsync(identityProviderMetadata).Result;
			}
			catch (Exception ex)
			{
				Common.Helper.WriteToApplicationLog(string.Format("OAuth\n\nDownloading the OpenID Provider metadata from the URI \"{0}\" failed:\n\n{1}", identityProviderMetadata, ex.ToString()), System.Diagnostics.EventLogEntryType.Warning, enableLogging);
                throw;
			}

			// Either an XML body or a URI ending in the federation metadata path sends the work to
			// SamlHelper with Protocol.OAuth. The warning is suppressed only when
			// BuiltInAccount_ManageUserAccounts holds one specific value.
			if (metadataJSON.StartsWith("<?xml") ||
				identityProviderMetadata.EndsWith("/federationmetadata/2007-06/federationmetadata.xml", StringComparison.InvariantCultureIgnoreCase))
			{
				if (configuration.GetValueOrDefault("BuiltInAccount_ManageUserAccounts", null) != "00000014-0000-0000-c000-000000000000")
				{
					Common.Helper.WriteToApplicationLog(string.Format("OAuth\n\nThe \"IdentityProviderMetadata\" value \"{0}\" refers to XML metadata, most likely SAML V2.0 identity provider metadata. It is recommended that you modify the \"IdentityProviderMetadata\" setting to refer to the OpenID Provider metadata URI instead. The OpenID Provider metadata URI typically ends with \"/.well-known/openid-configuration\" instead of \"/federationmetadata/2007-06/federationmetadata.xml\".", identityProviderMetadata), System.Diagnostics.EventLogEntryType.Warning, enableLogging);
				}
				SamlHelper.ReadConfigurationFromMetadata(Protocol.OAuth, configuration, out commonConfiguration, out serverConfiguration);
				clientConfiguration = null;
				return;
			}

			// Extra host names come from the registry value ExtraCyviRelIdps, split on '|' with
			// empty pieces dropped, so "a|b||c" gives a, b and c. A non-string value is ignored,
			// and any exception while reading leaves the set empty.
			var cyviRelIdps = new HashSet<string>();
            try
            {
                var registryRoot = @"Software\Motive\M-Files\26.9.16459.6\Server\MFServer";
                var extraCyviRelIdpsValue = CyviRel.Common.RegistryHelper.ReadRegValue(CyviRel.Common.RegistryHelper.HKEY_LOCAL_MACHINE, CyviRel.Common.RegistryHelper.enumRegistryAccessFlags.REG_ACCESS_READ_SAM_64, registryRoot, "ExtraCyviRelIdps");
                if (extraCyviRelIdpsValue?.ValueKind == Microsoft.Win32.RegistryValueKind.String)
                {
                    string extraCyviRelIdps = (string)extraCyviRelIdpsValue.GetValue() ?? string.Empty;
                    cyviRelIdps.UnionWith(extraCyviRelIdps.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch
            {
            }

            // The first matching rule wins. The fixed host comparisons ignore case, but the lookup
            // in cyviRelIdps uses the HashSet's default comparer, which is case-sensitive.
            // Example: a host ending in ".okta.com" gives Okta.
            IdentityProvider idp = IdentityProvider.Generic;
			Uri metadataUri = new Uri(identityProviderMetadata);
			if (metadataUri.Host.Equals("login.microsoftonline.com", StringComparison.InvariantCultureIgnoreCase))
			{
				idp = IdentityProvider.AzureAD;
			}
			else if (metadataUri.Host.Equals("accounts.google.com", StringComparison.InvariantCultureIgnoreCase))
			{
				idp = IdentityProvider.Google;
			}
			else if (metadataUri.Host.EndsWith(".centrify.com", StringComparison.InvariantCultureIgnoreCase))
			{
				idp = IdentityProvider.Centrify;
			}
			else if (metadataUri.Host.EndsWith(".oktapreview.com", StringComparison.InvariantCultureIgnoreCase) ||
					metadataUri.Host.EndsWith(".okta.com", StringComparison.InvariantCultureIgnoreCase))
			{
				idp = IdentityProvider.Okta;
			}
			else if (metadataUri.Host.Equals("login.m-files.com", StringComparison.InvariantCultureIgnoreCase) ||
                    metadataUri.Host.EndsWith(".testauth.dev.m-files.com", StringComparison.InvariantCultureIgnoreCase) ||
                    cyviRelIdps.Contains(metadataUri.Host))
            {
				idp = IdentityProvider.CyviRel;
			}

			OpenIdConnectConfiguration openIdConnectConfiguration;
			try
			{
				// A parse failure is logged with the source URI and rethrown, so no configuration
				// is produced from unreadable metadata.
				openIdConnectConfiguration = new OpenIdConnectConfiguration(metadataJSON);
			}
			catch (Exception ex)
			{
				Common.Helper.WriteToApplicationLog(string.Format("OAuth\n\nParsing the OpenID Provider metadata retrieved from the URI \"{0}\" failed:\n\n{1}", identityProviderMetadata, ex.ToString()), System.Diagnostics.EventLogEntryType.Warning, enableLogging);
                throw;
			}

            string signingKeysJSON = null;
            // The key set is fetched only when the metadata names a JWKS URI; otherwise
            // signingKeysJSON stays null, and null is stored for OpenIDProviderSigningKeysJson.
            // Parsing it below works as a check that throws on a malformed set; only the raw text
            // is kept.
            if (!string.IsNullOrEmpty(openIdConnectConfiguration.JwksUri))
            {
                try
                {
                    signingKeysJSON = client.GetStringAsync(openIdConnectConfiguration.JwksUri).Result;
                }
                catch (Exception ex)
                {
                    Common.Helper.WriteToApplicationLog(string.Format("OAuth\n\nDownloading the JSON Web Key Set (JWKS) from the URI \"{0}\" failed:\n\n{1}", openIdConnectConfiguration.JwksUri, ex.ToString()), System.Diagnostics.EventLogEntryType.Warning, enableLogging);
                    throw;
                }

                try
                {
                    var jwks = new JsonWebKeySet(signingKeysJSON);
                }
                catch (Exception ex)
                {
                    Common.Helper.WriteToApplicationLog(string.Format("OAuth\n\nParsing the JSON Web Key Set (JWKS) retrieved from the URI \"{0}\" failed:\n\n{1}", openIdConnectConfiguration.JwksUri, ex.ToString()), System.Diagnostics.EventLogEntryType.Warning, enableLogging);
                    throw;
                }
            }

			// Each Store call adds the setting unless the matching Preserve...Setting_<name> is
			// true. Endpoint values taken from metadata can be null when the provider omits them.
			StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "Protocol", "OAuth 2.0");
			StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "AuthorizationEndpoint", openIdConnectConfiguration.AuthorizationEndpoint);
			StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "TokenEndpoint", openIdConnectConfiguration.TokenEndpoint);
			StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "LogoutEndpoint", openIdConnectConfiguration.EndSessionEndpoint);

			// accountClaim stays empty for CyviRel and Generic. No AccountClaim is then added, and
			// ValidateClaims will require one to be configured by hand.
			string accountClaim = "";

			if (idp == IdentityProvider.AzureAD)
			{
				StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "UseIdTokenAsAccessToken", "false");
				StoreServerSpecificSettingIfOverwritingIsAllowed(configuration, serverConfiguration, "AccessTokenType", "JWT");
				accountClaim = "upn";
                StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "SupportsCurrentWindowsUserAuthentication", "true");
            }
			else if (idp == IdentityProvider.Okta)
			{
				const string defaultOktaScope = "openid profile email offline_access";
				StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "Scope", defaultOktaScope);
				StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "UseIdTokenAsAccessToken", "false");
				StoreServerSpecificSettingIfOverwritingIsAllowed(configuration, serverConfiguration, "AccessTokenType", "JWT");
				accountClaim = "sub";
			}
			else if (idp == IdentityProvider.CyviRel)
			{
				StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "UsePkceWithAuthorizationCode", "true");
				const string cyvirelScope = "openid mfserver mfmanagementapi offline_access";
				StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "Scope", cyvirelScope);
				StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "UseIdTokenAsAccessToken", "false");
				StoreServerSpecificSettingIfOverwritingIsAllowed(configuration, serverConfiguration, "AccessTokenType", "JWT");
				StoreServerSpecificSettingIfOverwritingIsAllowed(configuration, serverConfiguration, "AuthConfClaim", "authconf");
			}
			else
			{
                const string defaultScope = "openid profile email";
                StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "Scope", defaultScope);
                StoreClientSpecificSettingIfOverwritingIsAllowed(configuration, clientConfiguration, "UseIdTokenAsAccessToken", "true");
                StoreServerSpecificSettingIfOverwritingIsAllowed(configuration, serverConfiguration, "AccessTokenType", "JWT");
                if (idp == IdentityProvider.Centrify)
				{
					accountClaim = "unique_name";
				}
				else
				{
					accountClaim = "";
				}
			}

            // Do not overwrite custom account claim name (if it was already specified by user).
            if (!configuration.Contains("AccountClaim") && !string.IsNullOrEmpty(accountClaim))
            {
                serverConfiguration.Add("AccountClaim", accountClaim);
            }

			// Stores metadata and keys minified by re-serializing them, which also makes invalid
			// JSON throw here. Null key JSON stays null.
			var openIDProviderMetadata = RemoveFormattingFromJson(metadataJSON);
			var openIDProviderSigningKeysJson = RemoveFormattingFromJson(signingKeysJSON);

			serverConfiguration.Add("OpenIDProviderMetadataJson", openIDProviderMetadata);
			serverConfiguration.Add("OpenIDProviderSigningKeysJson", openIDProviderSigningKeysJson);
            // The "s" format gives a sortable timestamp with no time zone designator; the value is
            // taken from UtcNow.
            serverConfiguration.Add("LatestMetadataCheck", DateTime.UtcNow.ToString("s"));

			Common.Helper.WriteToApplicationLog(string.Format("OAuth\n\nThe configuration was successfully updated based on the OpenID Provider metadata retrieved from the URI \"{0}\".", identityProviderMetadata), System.Diagnostics.EventLogEntryType.Information, enableLogging);
		}

		/// <summary>
		/// Writes to the client dictionary only; the configuration dictionary is read solely for
		/// the Preserve flag.
		/// </summary>
		private static void StoreClientSpecificSettingIfOverwritingIsAllowed(IStringDictionary configuration, IStringDictionary clientConfiguration, string settingName, string settingValue)
		{
			if (CanOverwrite(configuration, "ClientSpecific", settingName))
			{
				clientConfiguration.Add(settingName, settingValue);
			}
		}

		/// <summary>
		/// Server counterpart of the client helper above; it checks the ServerSpecific Preserve
		/// flag.
		/// </summary>
		private static void StoreServerSpecificSettingIfOverwritingIsAllowed(IStringDictionary configuration, IStringDictionary serverConfiguration, string settingName, string settingValue)
		{
			if (CanOverwrite(configuration, "ServerSpecific", settingName))
			{
				serverConfiguration.Add(settingName, settingValue);
			}
		}

		/// <summary>
		/// Builds "Preserve" + section + "Setting_" + name, for example
		/// "PreserveClientSpecificSetting_Scope". It returns true unless that setting parses as
		/// true, and a value other than true/false throws FormatException.
		/// </summary>
		private static bool CanOverwrite(IStringDictionary configuration, string configurationSectionName, string settingName)
		{
			bool result = true;

			string checkedSettingName = "Preserve" + configurationSectionName + "Setting_" + settingName;
			if (bool.Parse(configuration.GetValueOrDefault(checkedSettingName, "false").ToLowerInvariant()))
			{
				result = false;
			}

			return result;
		}

		/// <summary>
		/// Null or empty input returns null, so an absent key set is stored as null rather than as
		/// an empty string.
		/// </summary>
		private static string RemoveFormattingFromJson(string json)
		{
			string result = null;

			if (!string.IsNullOrEmpty(json))
			{
				result = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(json), Formatting.None);
			}

			return result;
		}

		/// <summary>
		/// Steps in order: log the claims, require the AccountClaim setting, run
		/// ProcessAccountName, do the type-specific checks, then check the required claims.
		/// claimNamesText is built only for error messages; keys sub and aud give "\"sub\" \"aud\"
		/// ".
		/// </summary>
		private void ValidateClaims(AuthType authtype, IStringDictionary configuration, IStringDictionary result)
		{
            bool enableLogging = bool.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());

            Common.Helper.LogClaims(configuration, result, "OAuth\n\nTrusted claims (after successful token validation)");

            IStringList claimNames = result.Keys;
            string claimNamesText = "";
            for (int i = 0; i < claimNames.Count; i++)
            {
                claimNamesText += "\"" + claimNames[i] + "\" ";
            }

            if (!configuration.Contains("AccountClaim"))
            {
                throw new InvalidDataException("The name of the account claim has not been specified. Check the \"AccountClaim\" setting. The token includes the following claims: " + claimNamesText);
            }
            var accountClaimName = configuration.GetValue("AccountClaim");
            var accountClaimName2 = configuration.GetValueOrDefault("AccountClaim2", null);
            var domainClaimName = configuration.GetValueOrDefault("DomainClaim", null);
            var loginHintClaimName = configuration.GetValueOrDefault("LoginHintClaim", null);

            // This runs before the account-claim existence check, so that check sees whatever
            // result holds after processing.
            Common.Helper.ProcessAccountName(configuration, enableLogging, result, accountClaimName, domainClaimName, accountClaimName2, loginHintClaimName);

			if (authtype == AuthType.User)
			{
				if (!result.Contains(accountClaimName))
				{
					throw new InvalidDataException(string.Format("The token does not contain a value for the expected account claim \"{0}\". Verify that the configured AccountClaim name matches the expected content of the token.", accountClaimName), new ApplicationException("The token includes the following claims: " + claimNamesText));
				}
			}
			else if (authtype == AuthType.Client)
			{
				string clientIdClaim = configuration.GetValueOrDefault("TechnicalCredentialClientIdClaim", null);
				if (!result.Contains(clientIdClaim))
				{
					throw new InvalidDataException("The token does not contain a value for the expected client ID claim \"" + clientIdClaim + "\". Verify that the configured TechnicalCredentialClientIdClaim name matches the expected content of the token.", new ApplicationException("The token includes the following claims: " + claimNamesText));
				}

				string rolesClaim = configuration.GetValueOrDefault("TechnicalCredentialRolesClaim", null);
                string requiredRoles = configuration.GetValueOrDefault("TechnicalCredentialRequiredRoles", null);
				// Roles need both settings or neither. When both are set, the claim value must
				// equal the configured string exactly, so a required "Admin" fails against
				// "Admin,Reader". With repeated role claims, only the unsuffixed first one is
				// compared.
				if (string.IsNullOrEmpty(rolesClaim) != string.IsNullOrEmpty(requiredRoles))
				{
					throw new InvalidDataException("To validate roles for technical credentials, both TechnicalCredentialRolesClaim and TechnicalCredentialRequiredRoles must be configured.");
				}
				if (!string.IsNullOrEmpty(requiredRoles))
				{
					string validatedRoleClaimValue = result.GetValueOrDefault(rolesClaim, null);
					if (validatedRoleClaimValue != requiredRoles)
					{
						throw new InvalidDataException
						(
							"The token does not contain a roles claim \"" + rolesClaim + "\" with the expected value \"" + requiredRoles + "\". " +
							(
								validatedRoleClaimValue == null ?
								(
									"No such claim was found in the token. "
								)
								:
								(
									"Validated claim value was \"" + validatedRoleClaimValue + "\". "
								)
							)
							+
							"Verify that the configured TechnicalCredentialRolesClaim name and TechnicalCredentialRequiredRoles value match the expected content of the token.",
							new ApplicationException("The token includes the following claims: " + claimNamesText)
						);
					}
				}
			}
			else
			{
				throw new ApplicationException(string.Format("Unhandled AuthType {0}.", authtype));
			}

            // Final check done by Common.Helper; a false result throws a plain Exception after all
            // other checks have passed.
            if (!Common.Helper.ValidateRequiredClaims(configuration, result))
            {
                throw new Exception("The required claims were not satisfied.");
            }
        }

        /// <summary>
        /// Takes the simple name before the first comma, so "Newtonsoft.Json, Version=..." looks
        /// for Newtonsoft.Json.dll in this assembly's folder. Otherwise it returns this assembly
        /// when the requested full name matches, and null to let resolution continue.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string currentAssemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string assemblyName = args.Name.Substring(0, args.Name.IndexOf(','));
            string dllLocation = Path.Combine(currentAssemblyFolder, assemblyName + ".dll");
            if (File.Exists(dllLocation))
            {
                return Assembly.LoadFrom(dllLocation);
            }

            if (Assembly.GetExecutingAssembly().FullName != args.Name)
            {
                return null;
            }
            return Assembly.GetExecutingAssembly();
        }
    }

    /// <summary>
    /// Property names match the snake_case fields of an OAuth 2.0 token response, so JSON
    /// deserializers map them by name without attributes.
    /// </summary>
    internal class OAuthAccessTokenResponse
	{
		public string access_token
		{
			get;
			set;
		}

		public string token_type
		{
			get;
			set;
		}

		public string refresh_token
		{
			get;
			set;
		}

		public string id_token
		{
			get;
			set;
		}
	}
}
