// Stands in for the ComponentSpace SAML 1.1 assertion classes (ComponentSpace.SAML.Assertions)
// that the default provider uses for SAMLv11 tokens.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using ComponentSpace.SAML2;

namespace ComponentSpace.SAML.Assertions
{
	public static class AssertionSignature
	{
		public static bool IsSigned(XmlElement assertion) => XmlSignatures.GetSignature(assertion) != null;

		public static bool Verify(XmlElement assertion, X509Certificate2 certificate)
		{
			// SAML 1.1 assertions carry their identifier in AssertionID.
			if (assertion.HasAttribute("AssertionID") && !assertion.HasAttribute("ID"))
			{
				var copy = (XmlElement)assertion.CloneNode(true);
				var doc = new XmlDocument { PreserveWhitespace = true };
				copy = (XmlElement)doc.ImportNode(copy, true);
				doc.AppendChild(copy);
				return VerifyById(copy, certificate);
			}
			return XmlSignatures.Verify(assertion, certificate);
		}

		private static bool VerifyById(XmlElement assertion, X509Certificate2 certificate)
		{
			var signedXml = new AssertionIdSignedXml(assertion);
			signedXml.LoadXml(XmlSignatures.GetSignature(assertion));
			if (signedXml.SignedInfo.References.Count != 1)
				return false;
			var uri = ((System.Security.Cryptography.Xml.Reference)signedXml.SignedInfo.References[0]).Uri ?? "";
			if (uri != "" && uri != "#" + assertion.GetAttribute("AssertionID"))
				return false;
			return signedXml.CheckSignature(certificate, true);
		}

		private class AssertionIdSignedXml : System.Security.Cryptography.Xml.SignedXml
		{
			private readonly XmlElement assertion;
			public AssertionIdSignedXml(XmlElement e) : base(e) { assertion = e; }
			public override XmlElement GetIdElement(XmlDocument document, string idValue)
				=> assertion.GetAttribute("AssertionID") == idValue ? assertion : base.GetIdElement(document, idValue);
		}
	}

	public class Conditions
	{
		public DateTime? NotBefore { get; set; }
		public DateTime? NotOnOrAfter { get; set; }

		public bool IsWithinTimePeriod()
		{
			var now = DateTime.UtcNow;
			return !(NotBefore.HasValue && now < NotBefore.Value) && !(NotOnOrAfter.HasValue && now >= NotOnOrAfter.Value);
		}
	}

	public class AttributeValue
	{
		public AttributeValue(object value) { Value = value; }
		public object Value { get; set; }
	}

	public class Attribute
	{
		public string Name { get; set; }
		public IList<AttributeValue> Values { get; } = new List<AttributeValue>();
	}

	public class AttributeStatement
	{
		public IList<Attribute> Attributes { get; } = new List<Attribute>();
	}

	public class Assertion
	{
		private readonly XmlElement element;

		public Assertion(XmlElement element)
		{
			this.element = element;
			Conditions = new Conditions();
			foreach (XmlNode n in element.ChildNodes)
				if (n is XmlElement c && c.LocalName == "Conditions")
				{
					Conditions.NotBefore = XmlSignatures.ReadTime(c, "NotBefore");
					Conditions.NotOnOrAfter = XmlSignatures.ReadTime(c, "NotOnOrAfter");
				}
		}

		public Conditions Conditions { get; private set; }

		public IList<AttributeStatement> GetAttributeStatements()
		{
			var list = new List<AttributeStatement>();
			foreach (XmlNode n in element.ChildNodes)
			{
				if (!(n is XmlElement s) || s.LocalName != "AttributeStatement")
					continue;
				var statement = new AttributeStatement();
				foreach (XmlNode a in s.ChildNodes)
				{
					if (!(a is XmlElement ae) || ae.LocalName != "Attribute")
						continue;
					var attribute = new Attribute { Name = ae.GetAttribute("AttributeName") };
					foreach (XmlNode v in ae.ChildNodes)
						if (v is XmlElement ve && ve.LocalName == "AttributeValue")
							attribute.Values.Add(new AttributeValue(ve.InnerText));
					statement.Attributes.Add(attribute);
				}
				list.Add(statement);
			}
			return list;
		}
	}
}
