using System.Xml;

namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// Custom content based on HTML or on a generator.
    /// </summary>
    public class DashboardCustomContent
        : IDashboardContent
    {
        /// <summary>
        /// Only one of these three fields is set, by whichever constructor was used; Generate
        /// checks them in this order.
        /// </summary>
        private XmlContentGenerator xmlGenerator;
        private HtmlContentGenerator htmlGenerator;
        private string htmlContent;

        /// <summary>
        /// Class constructor., takes HTML as a string.
        /// </summary>
        /// <param name="htmlContent"></param>
        public DashboardCustomContent(string htmlContent)
        {
            this.htmlContent = htmlContent;
        }

        /// <summary>
        /// Class constructor., takes content as a <see cref="HtmlString"/>.
        /// </summary>
        /// <param name="htmlContent"></param>
        public DashboardCustomContent(System.FormattableString htmlContent)
        {
            // The interpolation goes through HtmlString, which decides how the arguments are
            // encoded before the result is stored as raw markup.
            this.htmlContent = new HtmlString(htmlContent).ToString();
        }

        /// <summary>
        /// Class constructor., takes a callback to generate the XML.
        /// </summary>
        /// <param name="xmlGenerator"></param>
        public DashboardCustomContent(XmlContentGenerator xmlGenerator)
        {
            this.xmlGenerator = xmlGenerator;
        }

        /// <summary>
        /// Class constructor., takes a callback to generate the HTML content.
        /// </summary>
        /// <param name="htmlGenerator"></param>
        public DashboardCustomContent(HtmlContentGenerator htmlGenerator)
        {
            this.htmlGenerator = htmlGenerator;
        }

        /// <summary>
        /// <see cref="IDashboardContent.Generate(XmlDocument)"/>
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public XmlDocumentFragment Generate(XmlDocument xml)
        {
            if (this.xmlGenerator != null)
            {
                var output = this.xmlGenerator(xml);
                // A generator that returns null produces an empty fragment instead of a null
                // child.
                if (output != null)
                    return output;

                return xml.CreateDocumentFragment();
            }
            else if (this.htmlGenerator != null)
            {
                var frag = xml.CreateDocumentFragment();
                // The generated string must be well-formed XML; HTML-only constructs such as
                // unclosed tags or named entities like &nbsp; make InnerXml throw.
                frag.InnerXml = this.htmlGenerator();
                return frag;
            }
            else
            {
                var frag = xml.CreateDocumentFragment();
                frag.InnerXml = this.htmlContent;
                return frag;
            }
        }
    }
}
