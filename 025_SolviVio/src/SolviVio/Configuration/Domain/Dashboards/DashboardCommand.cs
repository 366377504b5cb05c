using System.Collections.Generic;
using System.Xml;

namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// A dashboard command.
    /// </summary>
    public class DashboardCommand
        : IDashboardContent
    {
        /// <summary>
        /// The title for the command.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Get or set the command tooltip (must be normal escaped plain text, not HTML).
        /// </summary>
        public string ToolTip
        {
            get
            {
                // Returns null when no tooltip was set, which Generate then skips as an attribute.
                return GetAttributeSafe("title");
            }
            set
            {
                // Stored as an attribute so Generate emits it as the HTML title; XmlElement
                // escapes it, so HTML markup would show as text.
                Attributes["title"] = value;
            }
        }

        /// <summary>
        /// The command style.
        /// </summary>
        public DashboardCommandStyle Style { get; set; }

        /// <summary>
        /// Additional HTML attributes.
        /// </summary>
        public Dictionary<string, string> Attributes { get; private set; }

        /// <summary>
        /// Construct <see cref="DashboardCommand"/> instance.
        /// </summary>
        public DashboardCommand()
        {
            // Every command starts with the "command" class; setting Attributes["class"] replaces
            // it rather than appending.
            this.Attributes = new Dictionary<string, string>
            {
                { "class", "command" }
            };
        }

        /// <summary>
        /// <see cref="IDashboardContent.Generate(XmlDocument)"/>
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public virtual XmlDocumentFragment Generate(XmlDocument xml)
        {
            var output = xml.CreateDocumentFragment();

            // Any style other than Button renders as an anchor.
            var cmdElem = xml.CreateElement(this.Style == DashboardCommandStyle.Button ? "button" : "a");
            cmdElem.InnerText = this.Title;
            output.AppendChild(cmdElem);
            foreach (var attrKVP in this.Attributes)
            {
                // Null attribute values are dropped, which lets a property be cleared by assigning
                // null.
                if (attrKVP.Value != null)
                {
                    cmdElem.SetAttribute(attrKVP.Key, attrKVP.Value);
                }
            }

            return output;
        }

        /// <summary>
        /// Retrieves an attribute value.
        /// </summary>
        /// <param name="name">The attribute.</param>
        /// <returns></returns>
        public string GetAttributeSafe(string name)
        {
            if (this.Attributes.TryGetValue(name, out string str))
            {
                return str;
            }
            return null;
        }
    }
}
