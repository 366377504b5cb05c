using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Protocols;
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

		public bool IsReusable
		{
			get { return false; }
		}

		public void ProcessRequest(HttpContext context)
		{
			AuthenticationService authService = CyviRelSamlConfiguration.DetermineAuthenticationService(Configuration);

			// The identity provider posts its answer back; it is handed to the server whatever the path.
			var samlResponse = context.Request.Form["SAMLResponse"];
			if (!string.IsNullOrEmpty(samlResponse))
			{
				var authData = new StringDictionary();
				authData.Add("Token", samlResponse);
				ServerCommunication.Authenticate(context, authData, context.Request.Form["RelayState"] ?? "");
				return;
			}

			var lastSegment = context.Request.Url.AbsolutePath.Split('/').Last();
			if (lastSegment.Equals("sso", StringComparison.InvariantCultureIgnoreCase))
			{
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
				var token = new ClientAuthenticationCore().Authenticate(credentials, Configuration, out cancelled);
				AuthenticateWithToken(context, token.GetValueOrDefault("Token", ""));
			}
			else if (lastSegment.Equals("logout", StringComparison.InvariantCultureIgnoreCase))
			{
				var logoutUrl = Configuration.GetValueOrDefault("SingleLogoutServiceUrl", Configuration.GetValueOrDefault("IdPInitiatedSloUrl", ""));
				if (!string.IsNullOrEmpty(logoutUrl))
					context.Response.Redirect(logoutUrl, false);
			}
			else
			{
				throw new NotImplementedException(string.Format("The endpoint \"{0}\" is not supported.", lastSegment));
			}
		}

		private void AuthenticateWithToken(HttpContext context, string token)
		{
			if (string.IsNullOrEmpty(token))
				throw new ApplicationException("No authentication token was received.");
			var authData = new StringDictionary();
			authData.Add("Token", token);
			ServerCommunication.Authenticate(context, authData, context.Request["attempt"] ?? "");
		}

		/// <summary>
		/// Sends an SP-initiated authentication request with the HTTP-Redirect binding; the
		/// identity provider posts the response to this endpoint.
		/// </summary>
		private void SendAuthnRequest(HttpContext context)
		{
			var singleSignOnServiceUrl = Configuration.GetValue("SingleSignOnServiceUrl");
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

			byte[] inputBytes = Encoding.UTF8.GetBytes(authenticationRequest.ToString());
			string encodedRequestXml;
			using (var outputStream = new MemoryStream())
			{
				using (var deflateStream = new DeflateStream(outputStream, CompressionMode.Compress))
				{
					deflateStream.Write(inputBytes, 0, inputBytes.Length);
				}
				encodedRequestXml = Convert.ToBase64String(outputStream.ToArray());
			}

			var separator = singleSignOnServiceUrl.Contains("?") ? "&" : "?";
			var redirectUrl = singleSignOnServiceUrl + separator + "SAMLRequest=" + HttpUtility.UrlEncode(encodedRequestXml) +
				"&RelayState=" + HttpUtility.UrlEncode(context.Request["attempt"] ?? "");
			context.Response.Redirect(redirectUrl, false);
		}
	}
}
