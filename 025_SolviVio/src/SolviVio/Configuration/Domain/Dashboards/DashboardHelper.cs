using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.Resources;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// Various helper methods for dashboards.
    /// </summary>
    public static class DashboardHelper
    {
        /// <summary>
        /// Takes text News-line delimited and converts paragraphs to &gt;p&lt; elements.
        /// </summary>
        /// <param name="xml">Xml document to create elements with.</param>
        /// <param name="text">Text to be converted.</param>
        /// <returns>The converted text.</returns>
        public static XmlDocumentFragment ToParagraphs(XmlDocument xml, string text)
        {
            var frag = xml.CreateDocumentFragment();
            if (!string.IsNullOrEmpty(text))
            {
                // Empty lines are dropped and "\r" is kept, so "a\r\n\r\nb" gives paragraphs
                // "a\r", "\r" and "b".
                var lines = text.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    var elem = xml.CreateElement("p");
                    // InnerText escapes the line, so markup in the text shows literally.
                    elem.InnerText = line;
                    frag.AppendChild(elem);
                }
            }
            return frag;
        }

        /// <summary>
        /// Takes a sting format and format arguments and generates an XML fragment.
        /// </summary>
        /// <param name="xml">Xml document factory.</param>
        /// <param name="format">String format using</param>
        /// <param name="contentItems">Content items to format into.</param>
        /// <returns>Formatted fragment.</returns>
        public static XmlDocumentFragment FormatDashboardContentString(XmlDocument xml, string format, params IDashboardContent[] contentItems)
        {
            if (xml == null)
            {
                throw new ArgumentNullException("xml");
            }
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }

            var output = xml.CreateDocumentFragment();

            // Only plain "{n}" placeholders match; "{0:x}" or escaped braces stay as literal text.
            var regex = new Regex(@"{(\d+)}", RegexOptions.Compiled);
            var matches = regex.Matches(format);
            var currentIndex = 0;
            foreach (Match match in matches)
            {
                if (match.Index > currentIndex)
                {
                    // Add intervening fragment.
                    var length = match.Index - currentIndex;
                    var runBefore = format.Substring(currentIndex, length);
                    output.AppendChild(xml.CreateTextNode(runBefore));
                }
                // An index beyond contentItems throws IndexOutOfRangeException, and a null item
                // throws in Generate.
                var num = int.Parse(match.Groups[1].Value);
                var content = contentItems[num];
                output.AppendChild(content.Generate(xml));

                // Moves past the placeholder, e.g. in "a {0} b" the match at index 2 with length 3
                // moves currentIndex to 5.
                currentIndex = match.Index + match.Length;
            }

            // Appends the tail after the last placeholder, or the whole string when there are
            // none.
            if (currentIndex < format.Length)
            {
                // Add intervening fragment to the end
                var length = format.Length - currentIndex;
                var runBefore = format.Substring(currentIndex, length);
                output.AppendChild(xml.CreateTextNode(runBefore));
            }

            return output;
        }

        /// <summary>
        /// Creates a <see cref="StatusDashboard"/> for a sub-domain.
        /// </summary>
        /// <param name="domain">The (sub)domain to create the dashboard for.</param>
        /// <returns>The generated dashboard.</returns>
        public static StatusDashboard CreateDomainStatusDashboard(ConfigurationDomain domain)
        {
            if (domain == null)
            {
                throw new ArgumentNullException("domain");
            }

            var statusDashboard = new StatusDashboard();
            if (!string.IsNullOrWhiteSpace(domain.Description))
            {
                statusDashboard.Contents.Add(new DashboardText(domain.Description));
            }


            var subDomains = new List<ConfigurationDomain>();
            // Sub-domains whose wrapper holds a source instead of a value are skipped, as are null
            // entries.
            if(domain.SubDomains?.TypedValue != null)
            {
                foreach(var subDomain in domain.SubDomains.TypedValue)
                {
                    if(subDomain.TypedValue != null)
                    {
                        subDomains.Add(subDomain.TypedValue);
                    }
                }
            }
            
            // The list is added even when empty, so the dashboard always holds one list.
            var listElem = new DashboardList();
            statusDashboard.Contents.Add(listElem);
            foreach (var subDomain in subDomains)
            {
                listElem.Items.Add(CreateSubDomainListItem(subDomain));
            }

            return statusDashboard;
        }

        /// <summary>
        /// Creates a <see cref="DashboardListItem"/> for a sub domain.
        /// </summary>
        /// <param name="subDomain">The domain to get the configuration item for.</param>
        /// <returns>The element created.</returns>
        public static DashboardListItem CreateSubDomainListItem(ConfigurationDomain subDomain)
        {
            if (subDomain == null)
            {
                throw new ArgumentNullException("subDomain");
            }

            var listItem = new DashboardListItem();
            listItem.Title = subDomain.DisplayName;
            listItem.TreePath = subDomain.ID;
            if (!string.IsNullOrWhiteSpace(subDomain.Description))
            {
                listItem.InnerContent = new DashboardText(subDomain.Description);
            }
            // The Configure command only appears for sub-domains that have a configuration.
            if (subDomain.Configuration != null)
            {
                listItem.Commands.Add(CreateSelectConfigurationNodeCommand(subDomain.ID));
            }

            return listItem;
        }

        /// <summary>
        /// Gets the path to the configuration node.
        /// </summary>
        /// <param name="domainID">The domain ID.</param>
        /// <returns>The configuration node ID.</returns>
        public static string GetConfigurationPath(string domainID)
        {
            // Must match the tree node path used for a domain's configuration node, e.g.
            // "mydomain" gives "mydomain/configuration".
            return $"{domainID}/configuration";
        }

        /// <summary>
        /// Selects a dashboard tree node to when clicked/.
        /// </summary>
        /// <param name="elem">The element</param>
        /// <param name="nodePath">The node path to select.</param>
        public static void AddSelectNodeBehavior(XmlElement elem, string nodePath)
        {
            elem.SetAttribute(CustomAttributes.SelectTreeNode, nodePath);
        }

        /// <summary>
        /// Selects a dashboard tree node to when clicked/.
        /// </summary>
        /// <param name="dashboardCmd">The command.</param>
        /// <param name="nodePath">The node path.</param>
        public static void AddSelectNodeBehavior(DashboardCommand dashboardCmd, string nodePath)
        {
            dashboardCmd.Attributes[CustomAttributes.SelectTreeNode] = nodePath;
        }

        /// <summary>
        /// Creates a command to link to the configuration node.
        /// </summary>
        /// <param name="domain"></param>
        /// <returns></returns>
        public static SelectTreeNodeCommand CreateSelectDomainNodeCommand(ConfigurationDomain domain)
        {
            return CreateSelectDomainNodeCommand(domain.ID, domain.DisplayName);
        }

        /// <summary>
        /// Creates a command to link to the configuration node.
        /// </summary>
        /// <param name="domainID"></param>
        /// <param name="title"></param>
        /// <returns></returns>
        public static SelectTreeNodeCommand CreateSelectDomainNodeCommand(string domainID, string title)
        {
            return new SelectTreeNodeCommand()
            {
                Title = title,
                NodePath = domainID
            };
        }

        /// <summary>
        /// Creates a command to link to the configuration node.
        /// </summary>
        /// <param name="domainID"></param>
        /// <returns></returns>
        public static SelectTreeNodeCommand CreateSelectConfigurationNodeCommand(string domainID)
        {
            return CreateSelectConfigurationNodeCommand(domainID, TextResources.StatusDashboard_ConfigureButtonLabel);
        }

        /// <summary>
        /// Creates a command to link to the configuration node.
        /// </summary>
        /// <param name="domainID"></param>
        /// <param name="title"></param>
        /// <returns></returns>
        public static SelectTreeNodeCommand CreateSelectConfigurationNodeCommand(string domainID, string title)
        {
            return new SelectTreeNodeCommand()
            {
                Title = title,
                NodePath = GetConfigurationPath(domainID)
            };
        }

        /// <summary>
        /// Creates a dashboard command that points at a domain command.
        /// </summary>
        /// <param name="domainCmd">The domain command.</param>
        /// <returns>The dashboard command.</returns>
        public static DashboardDomainCommand CreateDomainCommand(ConfigurationDomainCommand domainCmd)
            => CreateDomainCommand(domainCmd.DisplayName, domainCmd.ID, domainCmd.HelpText);

        /// <summary>
        /// Creates a dashboard command that points at a domain command.
        /// </summary>
        /// <param name="title">The title to display.</param>
        /// <param name="domainCmdId">The domain command ID.</param>
        /// <param name="tooltip">The command tooltip.</param>
        /// <returns>The dashboard command.</returns>
        public static DashboardDomainCommand CreateDomainCommand(string title, string domainCmdId, string tooltip = "")
        {
            return new DashboardDomainCommand()
            {
                Title = title,
                ToolTip = tooltip,
                DomainCommandID = domainCmdId
            };
        }

        /// <summary>
        /// Runs a domain command when clicked.
        /// </summary>
        /// <param name="elem">The element</param>
        /// <param name="domainCmdID">The domain command ID.</param>
        public static void AddRunDomainCommandBehavior(XmlElement elem, string domainCmdID)
        {
            elem.SetAttribute(CustomAttributes.DomainCommand, domainCmdID);
        }

        /// <summary>
        /// Refreshes the parent dashboard when the parent dashboard is refreshed and sets an automatic refresh interval.
        /// </summary>
        /// <param name="elem">The element.</param>
        /// <param name="domainCmdID">The content command ID</param>
        /// <param name="intervalSeconds">The interval in seconds.</param>
        public static void AddRefreshContentBehavior(XmlElement elem, string domainCmdID, int intervalSeconds)
        {
            // The same ID serves as the content command that the page runs to refresh this
            // element.
            elem.SetAttribute(CustomAttributes.ContentCommand, domainCmdID);
            elem.SetAttribute(CustomAttributes.RefreshInterval, intervalSeconds.ToString());
        }

        /// <summary>
        /// Gets the CSS class for the status icon for the given status.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static string GetStatusIconClass(DomainStatus status)
        {
            switch (status)
            {
                case DomainStatus.Disabled:
                    return "ui-icon-disabled";
                case DomainStatus.Error:
                    return "ui-icon-error";
                case DomainStatus.Warning:
                    return "ui-icon-warning";
                case DomainStatus.Enabled:
                    return "ui-icon-ok";
            }
            // Unknown statuses give an empty class so no icon style is applied.
            return "";
        }

        /// <summary>
        /// Gets the CSS class for size of icon.
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        private static string GetIconSizeClass(IconSize size)
        {
            switch (size)
            {
                case IconSize.Tiny:
                    return "ui-icon-tiny";
                case IconSize.Medium:
                    return "ui-icon-medium";
                case IconSize.Large:
                    return "ui-icon-large";
                case IconSize.ExtraLarge:
                    return "ui-icon-giant";
            }
            // Unmatched sizes fall back to the base icon class.
            return "ui-icon";
        }

        /// <summary>
        /// Converts an image file on disk to a data URI.
        /// </summary>
        /// <param name="imgPath">The image path.</param>
        /// <returns></returns>
        public static string ImageFileToDataUri(string imgPath)
        {
            var mimeType = "image/unknown";

            // A path with no extension gives an empty string and OpenSubKey on it does not return
            // a specific file type, keeping "image/unknown" unless a Content Type is found.
            var extension = Path.GetExtension(imgPath).ToLower();

            // The MIME type comes from the Windows registry, so the result varies with the
            // machine's file associations.
            var regKey = Registry.ClassesRoot.OpenSubKey(extension);
            if (regKey != null && regKey.GetValue("Content Type") != null)
            {
                mimeType = regKey.GetValue("Content Type").ToString();
            }

            // The whole file is loaded into memory and grows by about a third when encoded, e.g. 3
            // bytes become 4 characters.
            var imgBase64 = Convert.ToBase64String(File.ReadAllBytes(imgPath));
            return String.Format("data:{0};base64,{1}", mimeType, imgBase64);
        }

        /// <summary>
        /// Gets the first element in the document fragment.
        /// </summary>
        /// <param name="xml">The factory object.</param>
        /// <param name="html">HTML source.</param>
        /// <returns></returns>
        public static XmlElement CreateElement(XmlDocument xml, string html)
        {
            var node = CreateFragment(xml, html);
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    return (XmlElement)child;
                }
            }
            // Returns null when the markup contains only text, comments or nothing.
            return null;
        }

        /// <summary>
        /// Gets the first element in the document fragment.
        /// </summary>
        /// <param name="xml">The factory object.</param>
        /// <param name="html">Xml source.</param>
        /// <returns></returns>
        public static XmlDocumentFragment CreateFragment(XmlDocument xml, string html)
        {
            var output = xml.CreateDocumentFragment();
            // Input must be well-formed XML with one root per element; parse errors throw
            // XmlException.
            output.InnerXml = html;
            return output;
        }

        /// <summary>
        /// Adds one or more class names to the element.
        /// </summary>
        public static void AddClass(XmlElement elem, string className)
        {
            if (elem.HasAttribute("class"))
            {
                var currentClass = elem.GetAttribute("class");
                if (!string.IsNullOrWhiteSpace(currentClass))
                {
                    // Appends without checking for duplicates, so adding "x" twice yields "x x".
                    elem.SetAttribute("class", currentClass += (" " + className));
                    return;
                }
            }
            elem.SetAttribute("class", className);
        }

        /// <summary>
        /// Adds a style to an element.
        /// </summary>
        public static void AddStyle(XmlElement elem, string property, string value)
        {
            var styleAttr = "";
            if (elem.HasAttribute("style"))
            {
                styleAttr = elem.GetAttribute("style");
                // Ensures a separator so "color:red" plus width 5px becomes
                // "color:red;width:5px;".
                if (!string.IsNullOrWhiteSpace(styleAttr) && !styleAttr.EndsWith(";"))
                {
                    styleAttr = styleAttr + ";";
                }
            }
            elem.SetAttribute("style", $"{styleAttr}{property}:{value};");
        }

        /// <summary>
        /// Converts a single dashboard content to a <see cref="XmlDocumentFragment"/> instance.
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static XmlDocumentFragment ToXmlFragment(this IDashboardContent content)
        {
            // Each call uses a fresh document, so the fragment cannot be appended to a different
            // document without importing it.
            var doc = new XmlDocument();
            return content.Generate(doc);
        }

        public static string ToXmlString(this IDashboardContent content, bool indentXml = false)
        {
            var fragment = ToXmlFragment(content);
            if (!indentXml)
            {
                return fragment.OuterXml;
            }
            // Indenting parses the fragment as one element, so content with several top-level
            // nodes or bare text throws here.
            var xml = XElement.Parse(fragment.OuterXml);
            return xml.ToString();
        }

        /// <summary>
        /// Class defining custom attributes used on dashboard HTML that defines the bahavior when rendered.
        /// </summary>
        public static class CustomAttributes
        {
            /// <summary>
            /// Attribute name of the custom attribute to store the ID of the node the user should be redirected to when clicking on this node.
            /// </summary>
            public static string SelectTreeNode = "data-selecttreenode";

            /// <summary>
            /// Attribute name of the custom attribute to invoke a command when the element is clicked.
            /// </summary>
            public static string DomainCommand = "data-command";

            /// <summary>
            /// Attribute name of the custom attribute to invoke a command when the content need refreshing.
            /// </summary>
            public static string ContentCommand = "data-contentcommand";

            /// <summary>
            /// Attribute name of the custom attribute to define the refresh interval in seconds.
            /// </summary>
            public static string RefreshInterval = "data-refreshintervalseconds";

            /// <summary>
            /// Attribute name of the ID of the element to write content from <see cref="ContentCommand"/> to when content needs refreshed.
            /// </summary>
            public static string ContentTarget = "data-contenttarget";
        }
    }
}
