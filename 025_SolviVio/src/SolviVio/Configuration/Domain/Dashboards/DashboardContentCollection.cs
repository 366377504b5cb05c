using System.Collections.Generic;
using System.Linq.Expressions;
using System.Xml;

namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// Defines a collection of <see cref="IDashboardContent"/> that can be output as a single <see cref="IDashboardContent"/> instance.
    /// </summary>
    public class DashboardContentCollection
        :List<IDashboardContent>, IDashboardContent
    {
        /// <summary>
        /// Generates XHTML
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public XmlDocumentFragment Generate(XmlDocument xml)
        {
            var output = xml.CreateDocumentFragment();
            foreach (var content in this)
            {
                // Null entries are skipped, unlike DashboardFragment, which would throw on them.
                if (content != null)
                {
                    output.AppendChild(content.Generate(xml));
                }
            }
            return output;
        }
    }
}
