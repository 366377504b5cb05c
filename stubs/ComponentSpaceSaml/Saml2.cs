// Stands in for the ComponentSpace SAML2 library: SAML 2.0 assertions, protocol messages,
// configuration, certificate manager contract and XML signatures (members the plug-ins call).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using ComponentSpace.SAML2.Assertions;

namespace ComponentSpace.SAML2
{
	public static class SAMLIdentifiers
	{
		public const string AssertionNamespace = "urn:oasis:names:tc:SAML:2.0:assertion";
		public const string ProtocolNamespace = "urn:oasis:names:tc:SAML:2.0:protocol";

		public static class BindingURIs
		{
			public const string HTTPPost = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
			public const string HTTPRedirect = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
		}
	}

	/// <summary>XML signature helpers shared by messages, assertions and metadata.</summary>
	internal static class XmlSignatures
	{
		public const string DsNamespace = "http://www.w3.org/2000/09/xmldsig#";

		private class IdSignedXml : SignedXml
		{
			public IdSignedXml(XmlElement e) : base(e) { }
			public override XmlElement GetIdElement(XmlDocument document, string idValue)
			{
				var found = base.GetIdElement(document, idValue);
				if (found != null)
					return found;
				var nodes = document.SelectNodes("//*[@ID='" + idValue.Replace("'", "") + "']");
				return nodes.Count == 1 ? (XmlElement)nodes[0] : null;
			}
		}

		public static XmlElement GetSignature(XmlElement element)
		{
			foreach (XmlNode child in element.ChildNodes)
				if (child is XmlElement e && e.LocalName == "Signature" && e.NamespaceURI == DsNamespace)
					return e;
			return null;
		}

		/// <summary>The element's own enveloped signature must cover the element itself and verify with the certificate.</summary>
		public static bool Verify(XmlElement element, X509Certificate2 certificate)
		{
			var signature = GetSignature(element);
			if (signature == null)
				return false;
			// Verify on a copy of the element alone, so no other part of the document can be referenced.
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.AppendChild(doc.ImportNode(element, true));
			var copy = doc.DocumentElement;
			var signedXml = new IdSignedXml(copy);
			signedXml.LoadXml(GetSignature(copy));
			if (signedXml.SignedInfo.References.Count != 1)
				return false;
			var uri = ((Reference)signedXml.SignedInfo.References[0]).Uri ?? "";
			var id = copy.GetAttribute("ID");
			if (uri != "" && uri != "#" + id)
				return false;
			return signedXml.CheckSignature(certificate, true);
		}

		public static void Sign(XmlElement element, AsymmetricAlgorithm key, X509Certificate2 certificate)
		{
			var signedXml = new IdSignedXml(element) { SigningKey = key };
			signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
			signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
			var id = element.GetAttribute("ID");
			var reference = new Reference(id.Length > 0 ? "#" + id : "") { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			reference.AddTransform(new XmlDsigExcC14NTransform());
			signedXml.AddReference(reference);
			var keyInfo = new KeyInfo();
			keyInfo.AddClause(new KeyInfoX509Data(certificate));
			signedXml.KeyInfo = keyInfo;
			signedXml.ComputeSignature();
			var signature = (XmlElement)element.OwnerDocument.ImportNode(signedXml.GetXml(), true);
			// The signature goes right after the Issuer, as the SAML schema orders it.
			XmlNode issuer = null;
			foreach (XmlNode child in element.ChildNodes)
				if (child is XmlElement e && e.LocalName == "Issuer") { issuer = e; break; }
			if (issuer != null)
				element.InsertAfter(signature, issuer);
			else
				element.PrependChild(signature);
		}

		public static DateTime? ReadTime(XmlElement e, string name)
		{
			var text = e.GetAttribute(name);
			if (string.IsNullOrEmpty(text))
				return null;
			return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
		}
	}
}

namespace ComponentSpace.SAML2.Assertions
{
	public class Issuer
	{
		public Issuer(string nameIdentifier) { NameIdentifier = nameIdentifier; }
		public Issuer(XmlElement element) { NameIdentifier = element.InnerText.Trim(); }
		public string NameIdentifier { get; set; }
		public XmlElement ToXml(XmlDocument doc)
		{
			var e = doc.CreateElement("saml", "Issuer", SAMLIdentifiers.AssertionNamespace);
			e.InnerText = NameIdentifier;
			return e;
		}
	}

	public interface ICondition { }

	public class Audience
	{
		public Audience(string uri) { URI = uri; }
		public string URI { get; set; }
	}

	public class AudienceRestriction : ICondition
	{
		public IList<Audience> Audiences { get; } = new List<Audience>();
	}

	public class Conditions
	{
		public DateTime? NotBefore { get; set; }
		public DateTime? NotOnOrAfter { get; set; }
		public IList<ICondition> ConditionsList { get; } = new List<ICondition>();

		/// <summary>NotBefore &lt;= now &lt; NotOnOrAfter, in UTC; a missing bound is not checked.</summary>
		public bool IsWithinTimePeriod()
		{
			var now = DateTime.UtcNow;
			if (NotBefore.HasValue && now < NotBefore.Value)
				return false;
			if (NotOnOrAfter.HasValue && now >= NotOnOrAfter.Value)
				return false;
			return true;
		}
	}

	public class AttributeValue
	{
		public AttributeValue(object data) { Data = data; }
		public object Data { get; set; }
	}

	public class SAMLAttribute
	{
		public string Name { get; set; }
		public IList<AttributeValue> Values { get; } = new List<AttributeValue>();
	}

	public class AttributeStatement
	{
		private readonly List<SAMLAttribute> attributes = new List<SAMLAttribute>();
		public AttributeStatement(XmlElement element)
		{
			foreach (XmlNode n in element.ChildNodes)
			{
				if (!(n is XmlElement a) || a.LocalName != "Attribute")
					continue;
				var attribute = new SAMLAttribute { Name = a.GetAttribute("Name") };
				foreach (XmlNode v in a.ChildNodes)
					if (v is XmlElement ve && ve.LocalName == "AttributeValue")
						attribute.Values.Add(new AttributeValue(ve.InnerText));
				attributes.Add(attribute);
			}
		}
		public IList<SAMLAttribute> GetUnencryptedAttributes() => attributes;
	}

	public class SAMLAssertion
	{
		private readonly XmlElement element;

		public SAMLAssertion(XmlElement element)
		{
			this.element = element;
			Conditions = new Conditions();
			foreach (XmlNode n in element.ChildNodes)
			{
				if (n is XmlElement c && c.LocalName == "Conditions")
				{
					Conditions.NotBefore = XmlSignatures.ReadTime(c, "NotBefore");
					Conditions.NotOnOrAfter = XmlSignatures.ReadTime(c, "NotOnOrAfter");
					foreach (XmlNode r in c.ChildNodes)
					{
						if (!(r is XmlElement re) || re.LocalName != "AudienceRestriction")
							continue;
						var restriction = new AudienceRestriction();
						foreach (XmlNode a in re.ChildNodes)
							if (a is XmlElement ae && ae.LocalName == "Audience")
								restriction.Audiences.Add(new Audience(ae.InnerText.Trim()));
						Conditions.ConditionsList.Add(restriction);
					}
				}
				else if (n is XmlElement i && i.LocalName == "Issuer")
					Issuer = new Issuer(i);
			}
		}

		public Issuer Issuer { get; private set; }
		public Conditions Conditions { get; private set; }

		public IList<AttributeStatement> GetAttributeStatements()
		{
			var list = new List<AttributeStatement>();
			foreach (XmlNode n in element.ChildNodes)
				if (n is XmlElement s && s.LocalName == "AttributeStatement")
					list.Add(new AttributeStatement(s));
			return list;
		}

		public XmlElement ToXml() => element;
		public override string ToString() => element.OuterXml;
	}
}

namespace ComponentSpace.SAML2.Protocols
{
	public class NameIDPolicy
	{
		public NameIDPolicy(string format, string spNameQualifier, bool allowCreate)
		{
			Format = format; SPNameQualifier = spNameQualifier; AllowCreate = allowCreate;
		}
		public string Format { get; set; }
		public string SPNameQualifier { get; set; }
		public bool AllowCreate { get; set; }
	}

	public class AuthnContextClassRef
	{
		public AuthnContextClassRef(string uri) { URI = uri; }
		public string URI { get; set; }
	}

	public class RequestedAuthnContext
	{
		public string Comparison { get; set; }
		public IList<AuthnContextClassRef> AuthenticationContexts { get; } = new List<AuthnContextClassRef>();
	}

	public class AuthnRequest
	{
		public AuthnRequest()
		{
			ID = "_" + Guid.NewGuid().ToString("N");
			IssueInstant = DateTime.UtcNow;
		}

		public string ID { get; set; }
		public DateTime IssueInstant { get; set; }
		public Issuer Issuer { get; set; }
		public string Destination { get; set; }
		public bool ForceAuthn { get; set; }
		public RequestedAuthnContext RequestedAuthnContext { get; set; }
		public NameIDPolicy NameIDPolicy { get; set; }
		public string AssertionConsumerServiceURL { get; set; }
		public string ProtocolBinding { get; set; }

		public XmlElement ToXml()
		{
			var doc = new XmlDocument { PreserveWhitespace = true };
			var e = doc.CreateElement("samlp", "AuthnRequest", SAMLIdentifiers.ProtocolNamespace);
			e.SetAttribute("ID", ID);
			e.SetAttribute("Version", "2.0");
			e.SetAttribute("IssueInstant", IssueInstant.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
			if (Destination != null) e.SetAttribute("Destination", Destination);
			if (ForceAuthn) e.SetAttribute("ForceAuthn", "true");
			if (ProtocolBinding != null) e.SetAttribute("ProtocolBinding", ProtocolBinding);
			if (AssertionConsumerServiceURL != null) e.SetAttribute("AssertionConsumerServiceURL", AssertionConsumerServiceURL);
			doc.AppendChild(e);
			if (Issuer != null) e.AppendChild(Issuer.ToXml(doc));
			if (NameIDPolicy != null)
			{
				var p = doc.CreateElement("samlp", "NameIDPolicy", SAMLIdentifiers.ProtocolNamespace);
				if (NameIDPolicy.Format != null) p.SetAttribute("Format", NameIDPolicy.Format);
				if (NameIDPolicy.SPNameQualifier != null) p.SetAttribute("SPNameQualifier", NameIDPolicy.SPNameQualifier);
				p.SetAttribute("AllowCreate", NameIDPolicy.AllowCreate ? "true" : "false");
				e.AppendChild(p);
			}
			if (RequestedAuthnContext != null)
			{
				var r = doc.CreateElement("samlp", "RequestedAuthnContext", SAMLIdentifiers.ProtocolNamespace);
				if (RequestedAuthnContext.Comparison != null) r.SetAttribute("Comparison", RequestedAuthnContext.Comparison);
				foreach (var c in RequestedAuthnContext.AuthenticationContexts)
				{
					var ce = doc.CreateElement("saml", "AuthnContextClassRef", SAMLIdentifiers.AssertionNamespace);
					ce.InnerText = c.URI;
					r.AppendChild(ce);
				}
				e.AppendChild(r);
			}
			return e;
		}

		public override string ToString() => ToXml().OuterXml;
	}

	public class SAMLResponse
	{
		private readonly XmlElement element;

		public SAMLResponse(XmlElement element)
		{
			this.element = element;
			foreach (XmlNode n in element.ChildNodes)
				if (n is XmlElement i && i.LocalName == "Issuer")
					Issuer = new Issuer(i);
			if (Issuer == null)
				Issuer = new Issuer((string)null);
		}

		public Issuer Issuer { get; private set; }

		/// <summary>
		/// The first assertion that carries its own signature, verified with the certificate;
		/// null when no assertion is signed. A signature that does not verify throws.
		/// </summary>
		public SAMLAssertion GetSignedAssertion(X509Certificate2 certificate)
		{
			foreach (XmlNode n in element.ChildNodes)
			{
				if (!(n is XmlElement a) || a.LocalName != "Assertion" || a.NamespaceURI != SAMLIdentifiers.AssertionNamespace)
					continue;
				if (XmlSignatures.GetSignature(a) == null)
					continue;
				if (!XmlSignatures.Verify(a, certificate))
					throw new SAMLSignatureException("The SAML assertion signature failed to verify.");
				return new SAMLAssertion(a);
			}
			return null;
		}

		public override string ToString() => element.OuterXml;
	}

	public class SAMLSignatureException : Exception
	{
		public SAMLSignatureException(string message) : base(message) { }
	}

	public static class SAMLMessageSignature
	{
		public static void Generate(XmlElement element, AsymmetricAlgorithm signingKey, X509Certificate2 certificate)
		{
			XmlSignatures.Sign(element, signingKey, certificate);
		}

		public static bool Verify(XmlElement element, X509Certificate2 certificate) => XmlSignatures.Verify(element, certificate);
	}

	public static class SAMLAssertionSignature
	{
		public static void Generate(XmlElement element, AsymmetricAlgorithm signingKey, X509Certificate2 certificate)
		{
			XmlSignatures.Sign(element, signingKey, certificate);
		}
	}
}

namespace ComponentSpace.SAML2.Metadata
{
	public static class SAMLMetadataSignature
	{
		public static bool Verify(XmlElement element, X509Certificate2 certificate) => XmlSignatures.Verify(element, certificate);

		public static void Generate(XmlElement element, AsymmetricAlgorithm signingKey, X509Certificate2 certificate)
		{
			XmlSignatures.Sign(element, signingKey, certificate);
		}
	}
}

namespace ComponentSpace.SAML2.Configuration
{
	public class LocalServiceProviderConfiguration
	{
		public string Name { get; set; }
		public string LocalCertificateThumbprint { get; set; }
	}

	public class PartnerIdentityProviderConfiguration
	{
		public string Name { get; set; }
		public bool SignAuthnRequest { get; set; }
		public bool WantAssertionSigned { get; set; } = true;
		public bool WantAssertionEncrypted { get; set; }
		public string SingleSignOnServiceUrl { get; set; }
		public string SingleLogoutServiceUrl { get; set; }
		public string SignatureMethod { get; set; } = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
		public string DigestMethod { get; set; } = "http://www.w3.org/2001/04/xmlenc#sha256";
		public string SingleSignOnServiceBinding { get; set; } = SAMLIdentifiers.BindingURIs.HTTPPost;
		public string SingleLogoutServiceBinding { get; set; } = SAMLIdentifiers.BindingURIs.HTTPPost;
		public string NameIDFormat { get; set; } = "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified";
	}

	public class SAMLConfiguration
	{
		private readonly Dictionary<string, PartnerIdentityProviderConfiguration> partners = new Dictionary<string, PartnerIdentityProviderConfiguration>();
		public LocalServiceProviderConfiguration LocalServiceProviderConfiguration { get; set; }
		public void AddPartnerIdentityProvider(PartnerIdentityProviderConfiguration configuration) { partners[configuration.Name ?? ""] = configuration; }
		public PartnerIdentityProviderConfiguration GetPartnerIdentityProvider(string name) => partners.TryGetValue(name ?? "", out var c) ? c : null;
	}
}

namespace ComponentSpace.SAML2.Certificates
{
	public interface ICertificateManager
	{
		IList<X509Certificate2> GetLocalIdentityProviderSignatureCertificates(string configurationID, string partnerServiceProviderName);
		IList<X509Certificate2> GetLocalServiceProviderEncryptionCertificates(string configurationID, string partnerIdentityProviderName);
		IList<X509Certificate2> GetLocalServiceProviderSignatureCertificates(string configurationID, string partnerIdentityProviderName);
		IList<X509Certificate2> GetPartnerIdentityProviderSignatureCertificates(string configurationID, string partnerIdentityProviderName);
		IList<X509Certificate2> GetPartnerServiceProviderEncryptionCertificates(string configurationID, string partnerServiceProviderName);
		IList<X509Certificate2> GetPartnerServiceProviderSignatureCertificates(string configurationID, string partnerServiceProviderName);
	}
}

// Namespaces the plug-ins import without using a member of them.
namespace ComponentSpace.SAML2.Bindings { internal static class BindingNamespace { } }
namespace ComponentSpace.SAML2.Bindings.HTTPPost { internal static class HTTPPostNamespace { } }
namespace ComponentSpace.SAML2.Profiles.SSOWeb { internal static class SSOWebNamespace { } }
