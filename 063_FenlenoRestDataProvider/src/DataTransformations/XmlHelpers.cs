using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fenleno.RestDataProvider.DataTransformations
{
    /// <summary>
    /// Conversions between the JSON items the provider works with and the XML bodies of XML services.
    /// </summary>
    public static class XmlHelpers
    {
        /// <summary>
        /// Writes a JSON object as an XML element named <paramref name="rootNodeName"/>; properties become child
        /// elements, arrays repeated elements and "@name" properties attributes. A non-empty
        /// <paramref name="ns"/> puts every element in that namespace.
        /// </summary>
        public static XElement SerializeObject(JObject body, string rootNodeName, string ns)
        {
            var root = JsonConvert.DeserializeXNode(body.ToString(Newtonsoft.Json.Formatting.None), rootNodeName).Root;
            if (!string.IsNullOrEmpty(ns))
            {
                XNamespace xmlns = ns;
                foreach (var element in root.DescendantsAndSelf())
                    element.Name = xmlns + element.Name.LocalName;
            }
            return root;
        }

        /// <summary>
        /// Registers every namespace prefix declared anywhere in the document, so XPath expressions can use them.
        /// </summary>
        public static XmlNamespaceManager CreateNamespaceManagerForDocument(XmlDocument document)
        {
            var manager = new XmlNamespaceManager(document.NameTable);
            foreach (var attribute in document.SelectNodes("//namespace::*").Cast<XmlNode>())
            {
                var prefix = attribute.LocalName;
                if (attribute.Name.StartsWith("xmlns:") && prefix != "xml" && !manager.HasNamespace(prefix))
                    manager.AddNamespace(prefix, attribute.Value);
            }
            return manager;
        }
    }
}
