/*
 * Web-side entry point for the provider. Each method first asks CyviRelSamlConfiguration which
 * service, AD FS or SAML, the configuration selects. From that it decides which login methods to
 * offer and which logout endpoint to use. Request handling itself is delegated to CoreHttpHandler.
 * When the flagged feature is set, SAML is refused with an ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web;
using System.Xml.Serialization;

namespace CyviRel.AuthenticationProviders.Core
{
	enum ADFSEndpointMode
	{
		Windows,
		UserName
	}

	/// <summary>
	/// Returned by DetermineAuthenticationService; this class and ServerAuthenticationCore branch
	/// on these values.
	/// </summary>
	enum AuthenticationService
	{
		ADFS,
		SAML
	}

	public class WebAuthenticationCore : IWebAuthentication
	{
		public IHttpHandler CreateHandler(string configurationScope, IStringDictionary configuration, string endpoint, IServerCommunication server)
		{
			return new CoreHttpHandler(endpoint, configurationScope, configuration, server);
		}


		/// <summary>
		/// Because this is an iterator, the deprecation and NotSupportedException errors are thrown
		/// only when the caller starts enumerating, not at call time.
		/// </summary>
		public IEnumerable<AuthenticationMethod> GetAuthenticationMethods(IStringDictionary configuration, string endpoint)
		{
			// Determine the authentication service
			AuthenticationService authService = CyviRelSamlConfiguration.DetermineAuthenticationService(configuration);

			string authMethodDisplayName = "";
			if (authService == AuthenticationService.SAML)
			{
                if (CyviRel.Common.FlaggedFeatures.Server.DisableSAMLAuthentication)
                {
                    throw new System.ApplicationException("SAML2 authentication has been deprecated.");
                }

                authMethodDisplayName = configuration.GetValueOrDefault("DisplayName", "SAML");

				// SAML offers a single trusted method; an endpoint of "/auth" gives "/auth/sso".
				yield return new AuthenticationMethod(authMethodDisplayName, AuthenticationMethodType.Trusted, endpoint + "/sso", true);
			}
			else if (authService == AuthenticationService.ADFS)
			{

				
				// AD FS always offers the trusted "/sso" method. When ShowSpecificUserOption
				// parses as true, it also offers a user-and-password method at "/username". Values
				// other than true or false make bool.Parse throw.
				authMethodDisplayName = configuration.GetValueOrDefault("DisplayName", "AD FS");
				// Check how the user wants to be able to get authenticated.
				yield return new AuthenticationMethod(
					authMethodDisplayName,
					AuthenticationMethodType.Trusted, endpoint + "/sso",
					true
				);

				// Show the username/password endpoint too.
				if (bool.Parse(configuration.GetValueOrDefault("ShowSpecificUserOption", "false").ToLowerInvariant()))
					yield return new AuthenticationMethod(
						authMethodDisplayName,
						AuthenticationMethodType.UserAndPass,
						endpoint + "/username",
						false
					);
			}
			else
			{
				throw new NotSupportedException();
			}
		}

		public string GetLogoutEndpoint(IStringDictionary configuration, string endpoint)
		{
			// Determine the authentication service
            AuthenticationService authService = CyviRelSamlConfiguration.DetermineAuthenticationService(configuration);

			if (authService == AuthenticationService.SAML)
			{

                if (CyviRel.Common.FlaggedFeatures.Server.DisableSAMLAuthentication)
                {
                    throw new System.ApplicationException("SAML2 authentication has been deprecated.");
                }

				return endpoint + "/logout";
			}
			else if (authService == AuthenticationService.ADFS)
			{
				// AD FS gets no logout endpoint, so callers receive null.
				return null;
			}
			else
			{
				throw new NotSupportedException();
			}
		}
	}
}
