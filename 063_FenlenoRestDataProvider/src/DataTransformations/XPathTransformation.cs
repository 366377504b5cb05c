/*
 * Splits an XML response into the outer XML of each node matched by an XPath expression evaluated
 * from the document element.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Fenleno.RestDataProvider.DataTransformations
{
    public class XPathTransformation : IDataTransformation
    {
        public string XPathExpression { get; set; }

        public XPathTransformation(string xPath)
        {
            XPathExpression = xPath;
        }

        public IEnumerable<string> Transform(string response)
        {
            // Blank input yields one empty string, not an empty sequence.
            if (string.IsNullOrWhiteSpace(response) || string.IsNullOrWhiteSpace(XPathExpression))
            {
                return new[] { string.Empty };
            }

            // With XmlResolver set to null, external DTDs and entities are not fetched while
            // parsing.
            XmlDocument xmlDoc = new XmlDocument { XmlResolver = null };
            xmlDoc.LoadXml(response);
            XmlNamespaceManager xmlnsManager = XmlHelpers.CreateNamespaceManagerForDocument(xmlDoc);

            var elements = xmlDoc.DocumentElement?.SelectNodes(XPathExpression, xmlnsManager);
            // No matches yield an empty sequence; the projection is lazy and runs on enumeration.
            return elements?.Cast<XmlNode>().Select(i => i?.OuterXml) ?? new List<string>();
        }
    }
}
