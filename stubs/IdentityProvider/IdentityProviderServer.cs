// Stands in for the identity providers the authentication plug-ins talk to: a SAML 2.0 identity
// provider (signed metadata, single sign-on with signed assertions, single logout) served over
// HTTP on 127.0.0.1. Sign-in is for the user set in SignedInUser (the stand-in has no login page).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using ComponentSpace.SAML2.Metadata;
using ComponentSpace.SAML2.Protocols;

namespace IdentityProvider
{
	public partial class IdentityProviderServer : IDisposable
	{
		private const string Saml = "urn:oasis:names:tc:SAML:2.0:assertion";
		private const string Samlp = "urn:oasis:names:tc:SAML:2.0:protocol";
		private const string Md = "urn:oasis:names:tc:SAML:2.0:metadata";

		private readonly HttpListener listener = new HttpListener();
		private readonly Thread thread;

		private IdentityProviderServer(int port)
		{
			BaseUrl = "http://127.0.0.1:" + port;
			Certificate = LoadCertificate();
			listener.Prefixes.Add(BaseUrl + "/");
			listener.Start();
			thread = new Thread(Serve) { IsBackground = true, Name = "identity provider" };
			thread.Start();
		}

		/// <summary>The provider's test signing certificate, with its private key.</summary>
		public static X509Certificate2 LoadCertificate()
		{
			using (var stream = typeof(IdentityProviderServer).Assembly.GetManifestResourceStream("IdentityProvider.idp-signing.pfx"))
			{
				var bytes = new byte[stream.Length];
				stream.Read(bytes, 0, bytes.Length);
				return new X509Certificate2(bytes, "idp-test", X509KeyStorageFlags.Exportable);
			}
		}

		/// <summary>Starts the server on a free port of 127.0.0.1.</summary>
		public static IdentityProviderServer Start()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return new IdentityProviderServer(port);
		}

		public string BaseUrl { get; }
		public string SamlEntityId => BaseUrl + "/saml";
		public string SamlSsoUrl => BaseUrl + "/saml/sso";
		public string SamlSloUrl => BaseUrl + "/saml/slo";
		public string SamlMetadataUrl => BaseUrl + "/saml/metadata";
		public X509Certificate2 Certificate { get; }
		public string CertificateBase64 => Convert.ToBase64String(Certificate.Export(X509ContentType.Cert));

		/// <summary>The user the provider signs in, with the claims it issues for that user.</summary>
		public string SignedInUser { get; set; } = "carol@example.test";
		public IDictionary<string, string> Claims { get; } = new Dictionary<string, string>();

		/// <summary>Requests received, as "METHOD path?query", for callers that check what was asked.</summary>
		public IList<string> Requests { get; } = new List<string>();
		public int LogoutCount { get; private set; }

		private void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch (Exception) { return; }
				try
				{
					lock (Requests)
						Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);
					var form = ReadForm(context.Request);
					var answer = Handle(context.Request.Url.AbsolutePath, context.Request.QueryString, form, context.Request.Headers, out var contentType, out var status, out var location);
					context.Response.StatusCode = status;
					if (location != null)
						context.Response.RedirectLocation = location;
					var bytes = Encoding.UTF8.GetBytes(answer ?? "");
					context.Response.ContentType = contentType;
					context.Response.ContentLength64 = bytes.Length;
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				}
				catch (Exception e)
				{
					try
					{
						context.Response.StatusCode = 400;
						var bytes = Encoding.UTF8.GetBytes(e.Message);
						context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					}
					catch (Exception) { }
				}
				finally
				{
					try { context.Response.Close(); } catch (Exception) { }
				}
			}
		}

		private static System.Collections.Specialized.NameValueCollection ReadForm(HttpListenerRequest request)
		{
			if (!request.HasEntityBody)
				return new System.Collections.Specialized.NameValueCollection();
			using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
				return HttpUtility.ParseQueryString(reader.ReadToEnd());
		}

		private string Handle(string path, System.Collections.Specialized.NameValueCollection query, System.Collections.Specialized.NameValueCollection form,
			System.Collections.Specialized.NameValueCollection headers, out string contentType, out int status, out string location)
		{
			contentType = "text/html; charset=utf-8";
			status = 200;
			location = null;
			switch (path)
			{
				case "/saml/metadata":
					contentType = "application/samlmetadata+xml";
					return CreateMetadata();
				case "/saml/sso":
					return SingleSignOn(query["SAMLRequest"] ?? form["SAMLRequest"], query["SAMLRequest"] != null, query["RelayState"] ?? form["RelayState"] ?? "");
				case "/saml/slo":
					// A SAML 2.0 identity provider answers a single logout request with a
					// LogoutResponse sent back to the service provider. This stub reads no request
					// and sends no LogoutResponse. It only counts the call, whatever the method or
					// query, and returns a plain page.
					LogoutCount++;
					return "<html><body>Signed out.</body></html>";
			}
			return HandleOAuth(path, query, form, headers, ref contentType, ref status, ref location);
		}

		/// <summary>Signed SAML metadata naming the signing certificate and the SSO and SLO addresses.</summary>
		public string CreateMetadata()
		{
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.LoadXml(
				"<md:EntityDescriptor xmlns:md=\"" + Md + "\" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" ID=\"_metadata\" entityID=\"" + SamlEntityId + "\">" +
				"<md:IDPSSODescriptor protocolSupportEnumeration=\"urn:oasis:names:tc:SAML:2.0:protocol\">" +
				"<md:KeyDescriptor use=\"signing\"><ds:KeyInfo><ds:X509Data><ds:X509Certificate>" + CertificateBase64 + "</ds:X509Certificate></ds:X509Data></ds:KeyInfo></md:KeyDescriptor>" +
				"<md:SingleLogoutService Binding=\"urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect\" Location=\"" + SamlSloUrl + "\"/>" +
				"<md:SingleSignOnService Binding=\"urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect\" Location=\"" + SamlSsoUrl + "\"/>" +
				"<md:SingleSignOnService Binding=\"urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST\" Location=\"" + SamlSsoUrl + "\"/>" +
				"</md:IDPSSODescriptor></md:EntityDescriptor>");
			SAMLMetadataSignature.Generate(doc.DocumentElement, Certificate.PrivateKey, Certificate);
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + doc.OuterXml;
		}

		/// <summary>Answers an authentication request with a page that posts the signed response to the consumer URL.</summary>
		private string SingleSignOn(string samlRequest, bool redirectBinding, string relayState)
		{
			if (string.IsNullOrEmpty(samlRequest))
				throw new ApplicationException("No SAMLRequest.");
			var raw = Convert.FromBase64String(samlRequest);
			string xml;
			if (redirectBinding)
			{
				using (var inflate = new DeflateStream(new MemoryStream(raw), CompressionMode.Decompress))
				using (var reader = new StreamReader(inflate, Encoding.UTF8))
					xml = reader.ReadToEnd();
			}
			else
				xml = Encoding.UTF8.GetString(raw);
			var request = new XmlDocument();
			request.LoadXml(xml);
			var ns = new XmlNamespaceManager(request.NameTable);
			ns.AddNamespace("saml", Saml);
			var acs = request.DocumentElement.GetAttribute("AssertionConsumerServiceURL");
			var audience = request.SelectSingleNode("//saml:Issuer", ns)?.InnerText ?? "";
			var response = CreateSamlResponse(acs, audience, request.DocumentElement.GetAttribute("ID"), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(5), true);
			return "<!DOCTYPE html><html><body onload=\"document.forms[0].submit()\">" +
				"<form method=\"POST\" action=\"" + HttpUtility.HtmlAttributeEncode(acs) + "\">" +
				"<input type=\"hidden\" name=\"SAMLResponse\" value=\"" + response + "\">" +
				"<input type=\"hidden\" name=\"RelayState\" value=\"" + HttpUtility.HtmlAttributeEncode(relayState) + "\">" +
				"</form></body></html>";
		}

		/// <summary>
		/// A base64 SAML 2.0 response for the signed-in user whose assertion is valid from notBefore
		/// to notOnOrAfter for the audience, signed with the provider's key when sign is true.
		/// </summary>
		public string CreateSamlResponse(string destination, string audience, string inResponseTo, DateTime notBefore, DateTime notOnOrAfter, bool sign)
		{
			string Time(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
			string E(string s) => SecurityElement(s);
			var now = Time(DateTime.UtcNow);
			var attributes = new StringBuilder();
			var claims = new Dictionary<string, string>(Claims);
			if (!claims.ContainsKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn"))
				claims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn"] = SignedInUser;
			foreach (var claim in claims)
			{
				attributes.Append("<saml:Attribute Name=\"" + E(claim.Key) + "\">");
				foreach (var value in claim.Value.Split('\n'))
					attributes.Append("<saml:AttributeValue>" + E(value) + "</saml:AttributeValue>");
				attributes.Append("</saml:Attribute>");
			}
			var assertionId = "_" + Guid.NewGuid().ToString("N");
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.LoadXml(
				"<samlp:Response xmlns:samlp=\"" + Samlp + "\" ID=\"_" + Guid.NewGuid().ToString("N") + "\" Version=\"2.0\" IssueInstant=\"" + now + "\" Destination=\"" + E(destination) + "\"" +
				(string.IsNullOrEmpty(inResponseTo) ? "" : " InResponseTo=\"" + E(inResponseTo) + "\"") + ">" +
				"<saml:Issuer xmlns:saml=\"" + Saml + "\">" + E(SamlEntityId) + "</saml:Issuer>" +
				"<samlp:Status><samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\"/></samlp:Status>" +
				"<saml:Assertion xmlns:saml=\"" + Saml + "\" ID=\"" + assertionId + "\" Version=\"2.0\" IssueInstant=\"" + now + "\">" +
				"<saml:Issuer>" + E(SamlEntityId) + "</saml:Issuer>" +
				"<saml:Subject><saml:NameID>" + E(SignedInUser) + "</saml:NameID>" +
				"<saml:SubjectConfirmation Method=\"urn:oasis:names:tc:SAML:2.0:cm:bearer\"><saml:SubjectConfirmationData NotOnOrAfter=\"" + Time(notOnOrAfter) + "\" Recipient=\"" + E(destination) + "\"/></saml:SubjectConfirmation></saml:Subject>" +
				"<saml:Conditions NotBefore=\"" + Time(notBefore) + "\" NotOnOrAfter=\"" + Time(notOnOrAfter) + "\"><saml:AudienceRestriction><saml:Audience>" + E(audience) + "</saml:Audience></saml:AudienceRestriction></saml:Conditions>" +
				"<saml:AuthnStatement AuthnInstant=\"" + now + "\"><saml:AuthnContext><saml:AuthnContextClassRef>urn:oasis:names:tc:SAML:2.0:ac:classes:Password</saml:AuthnContextClassRef></saml:AuthnContext></saml:AuthnStatement>" +
				"<saml:AttributeStatement>" + attributes + "</saml:AttributeStatement>" +
				"</saml:Assertion></samlp:Response>");
			if (sign)
			{
				var ns = new XmlNamespaceManager(doc.NameTable);
				ns.AddNamespace("saml", Saml);
				SAMLAssertionSignature.Generate((XmlElement)doc.SelectSingleNode("//saml:Assertion", ns), Certificate.PrivateKey, Certificate);
			}
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml));
		}

		private static string SecurityElement(string s) => System.Security.SecurityElement.Escape(s ?? "");

		public void Dispose()
		{
			try { listener.Stop(); listener.Close(); } catch (Exception) { }
		}
	}
}
