/*
 * Groups dashboard contents into a single fragment by generating each child in list order and
 * appending the results.
 */
using System.Collections.Generic;
using System.Xml;

namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// A dashboard fragment.
    /// </summary>
    public class DashboardFragment
        : List<IDashboardContent>, IDashboardContent
    {
        /// <summary>
        /// <see cref="IDashboardContent.Generate(XmlDocument)"/>
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public XmlDocumentFragment Generate(XmlDocument xml)
        {
            var output = xml.CreateDocumentFragment();
            foreach(var content in this)
            {
                // Each child is generated against the same document so its nodes can be appended.
                // Unlike DashboardContentCollection, a null entry here throws instead of being
                // skipped.
                output.AppendChild(content.Generate(xml));
            }
            return output;
        }
    }
}
