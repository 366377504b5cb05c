using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Protocols;
using CyviRel.AuthenticationProviders.Common;
using CyviRel.SamlLoginHelper;

namespace CyviRel.AuthenticationProviders.Core
{
	/// <summary>
	/// Web sign-in for SAML 2.0 and AD FS. "/sso" sends the user to the identity provider (SAML) or
	/// signs in with the AD FS token it is given; the identity provider's answer (a posted
	/// SAMLResponse) comes back to the same handler and is handed to the server. "/username" signs
	/// in to AD FS with a posted user name and password. "/logout" sends the user to the identity
	/// provider's logout address.
	/// </summary>
	internal class CoreHttpHandler : IHttpHandler
	{
		public CoreHttpHandler(string endpoint, string configurationScope, IStringDictionary configuration, IServerCommunication server)
		{
			Endpoint = endpoint;
			ConfigurationScope = configurationScope;
			Configuration = configuration;
			ServerCommunication = server;
		}

		public string Endpoint { get; protected set; }
		public string ConfigurationScope { get; protected set; }
		public IStringDictionary Configuration { get; protected set; }
		public IServerCommunication ServerCommunication { get; protected set; }

		/// <summary>
		/// False makes ASP.NET create a new handler for each request.
		/// </summary>
		public bool IsReusable
		{
			get { return false; }
		}

		public void ProcessRequest(HttpContext context)
		{
			AuthenticationService authService = CyviRelSamlConfiguration.DetermineAuthenticationService(Configuration);

			// The identity provider posts its answer back; it is handed to the server whatever the path.
			var samlResponse = context.Request.Form["SAMLResponse"];
			// This is checked before the path, so the response is accepted whatever address the
			// identity provider posts to.
			if (!string.IsNullOrEmpty(samlResponse))
			{
				var authData = new StringDictionary();
				authData.Add("Token", samlResponse);
				// RelayState returns the attempt value sent out with the request.
				ServerCommunication.Authenticate(context, authData, context.Request.Form["RelayState"] ?? "");
				return;
			}

			// Only the last path segment counts. A trailing slash leaves it empty, so "/sso/" ends
			// in the unsupported-endpoint exception.
			var lastSegment = context.Request.Url.AbsolutePath.Split('/').Last();
			if (lastSegment.Equals("sso", StringComparison.InvariantCultureIgnoreCase))
			{
				// For AD FS the token may come from the query string or the form; the request
				// indexer searches both.
				if (authService == AuthenticationService.SAML)
					SendAuthnRequest(context);
				else
					AuthenticateWithToken(context, context.Request["Token"]);
			}
			else if (lastSegment.Equals("username", StringComparison.InvariantCultureIgnoreCase) && authService == AuthenticationService.ADFS)
			{
				var credentials = new StringDictionary();
				credentials.Add("Domain", context.Request.Form["Domain"] ?? "");
				credentials.Add("UserName", context.Request.Form["UserName"] ?? "");
				credentials.Add("Password", context.Request.Form["Password"] ?? "");
				bool cancelled;
				// The cancelled flag is ignored. A missing token makes AuthenticateWithToken
				// throw.
				var token = new ClientAuthenticationCore().Authenticate(credentials, Configuration, out cancelled);
				AuthenticateWithToken(context, token.GetValueOrDefault("Token", ""));
			}
			else if (lastSegment.Equals("logout", StringComparison.InvariantCultureIgnoreCase))
			{
				// SingleLogoutServiceUrl wins over IdPInitiatedSloUrl. With neither, the response
				// is left empty.
				var logoutUrl = Configuration.GetValueOrDefault("SingleLogoutServiceUrl", Configuration.GetValueOrDefault("IdPInitiatedSloUrl", ""));
				if (!string.IsNullOrEmpty(logoutUrl))
					context.Response.Redirect(logoutUrl, false);
			}
			else
			{
				throw new NotImplementedException(string.Format("The endpoint \"{0}\" is not supported.", lastSegment));
			}
		}

		/// <summary>
		/// Throws ApplicationException on a null or empty token before anything reaches the server.
		/// </summary>
		private void AuthenticateWithToken(HttpContext context, string token)
		{
			if (string.IsNullOrEmpty(token))
				throw new ApplicationException("No authentication token was received.");
			var authData = new StringDictionary();
			authData.Add("Token", token);
			ServerCommunication.Authenticate(context, authData, context.Request["attempt"] ?? "");
		}

		/// <summary>
		/// Sends an SP-initiated authentication request with the configured binding (POST unless
		/// Redirect is set), signed when SignAuthnRequest is set, with the same checks as the
		/// client's dialog; the identity provider posts the response to this endpoint.
		/// </summary>
		private void SendAuthnRequest(HttpContext context)
		{
			var singleSignOnServiceUrl = Configuration.GetValue("SingleSignOnServiceUrl");
			var singleSignOnServiceBinding = Configuration.GetValueOrDefault("SingleSignOnServiceBinding", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST");
			// Only the POST and Redirect bindings are supported; anything else throws before a
			// request is built.
			if (singleSignOnServiceBinding != "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST" && singleSignOnServiceBinding != "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect")
				throw new NotImplementedException(string.Format("The single sign-on service binding \"{0}\" is not supported.", singleSignOnServiceBinding));
			var authenticationRequest = new AuthnRequest
			{
				Issuer = new Issuer(Configuration.GetValue("ServiceProviderEntityID")),
				Destination = singleSignOnServiceUrl,
				ForceAuthn = SamlHelper.GetForceAuthnFlag(Configuration, false),
				RequestedAuthnContext = SamlHelper.GetRequestedAuthnContextFlag(Configuration, false),
				NameIDPolicy = new NameIDPolicy(null, null, true),
				AssertionConsumerServiceURL = Configuration.GetValueOrDefault("AssertionConsumerServiceUrl", Endpoint + "/sso"),
				ProtocolBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"
			};
			string requestXml = authenticationRequest.ToString();

			// bool.Parse accepts only true or false, so a value such as "yes" throws
			// FormatException.
			if (bool.Parse(Configuration.GetValueOrDefault("SignAuthnRequest", "false").ToLowerInvariant()))
			{
				X509Certificate2 serviceProviderCertificate = null;
				try
				{
					serviceProviderCertificate = Helper.GetCertificate(Configuration.GetValue("ServiceProviderEntityID"),
						Configuration.GetValueOrDefault("ServiceProviderCertificate", null),
						Configuration.GetValueOrDefault("ServiceProviderCertificateFile", null),
						Configuration.GetValueOrDefault("ServiceProviderCertificateSerialNumber", null),
						Configuration.GetValueOrDefault("ServiceProviderCertificateThumbprint", null),
						Configuration.GetValueOrDefault("ServiceProviderCertificateSubject", null));
				}
				catch { }
				// Any error while loading the certificate is swallowed above and ends up here as
				// null.
				if (serviceProviderCertificate == null)
					throw new ApplicationException("The authentication request is set to be digitally signed, but the service provider certificate is not valid or available.");
				if (!serviceProviderCertificate.HasPrivateKey)
					throw new ApplicationException("The authentication request is set to be digitally signed, but the service provider certificate does not contain a private key.");
				// For both bindings the signature is embedded in the XML. The Redirect URL carries
				// no separate signature parameter.
				XmlElement authenticationRequestNode = authenticationRequest.ToXml();
				SAMLMessageSignature.Generate(authenticationRequestNode, serviceProviderCertificate.PrivateKey, serviceProviderCertificate);
				requestXml = authenticationRequestNode.OuterXml;
			}

			var relayState = context.Request["attempt"] ?? "";
			if (singleSignOnServiceBinding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST")
			{
				// A page that posts the request to the identity provider by itself.
				context.Response.Write("<!DOCTYPE html><html><head></head><body onload=\"document.forms[0].submit()\">" +
					"<form name=\"samlAuthnRequestForm\" method=\"POST\" action=\"" + HttpUtility.HtmlEncode(singleSignOnServiceUrl) + "\">" +
					"<input type=\"hidden\" name=\"SAMLRequest\" value=\"" + HttpUtility.HtmlEncode(Convert.ToBase64String(Encoding.UTF8.GetBytes(requestXml))) + "\">" +
					"<input type=\"hidden\" name=\"RelayState\" value=\"" + HttpUtility.HtmlEncode(relayState) + "\">" +
					"</form></body></html>");
				return;
			}

			byte[] inputBytes = Encoding.UTF8.GetBytes(requestXml);
			string encodedRequestXml;
			using (var outputStream = new MemoryStream())
			{
				// The deflate stream must be disposed before ToArray so its last block is written.
				// It writes raw DEFLATE with no zlib header, as the Redirect binding expects.
				using (var deflateStream = new DeflateStream(outputStream, CompressionMode.Compress))
				{
					deflateStream.Write(inputBytes, 0, inputBytes.Length);
				}
				encodedRequestXml = Convert.ToBase64String(outputStream.ToArray());
			}

			// Keeps an existing query string on the service URL.
			var separator = singleSignOnServiceUrl.Contains("?") ? "&" : "?";
			var redirectUrl = singleSignOnServiceUrl + separator + "SAMLRequest=" + HttpUtility.UrlEncode(encodedRequestXml) +
				"&RelayState=" + HttpUtility.UrlEncode(relayState);
			// False does not end the response, so no ThreadAbortException is raised.
			context.Response.Redirect(redirectUrl, false);
		}
	}
}
