using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// Shows a status summary in the dashboard.
    /// </summary>
    public class StatusStub
        : IDashboardContent
    {
        /// <summary>
        /// The status shown.
        /// </summary>
        public DomainStatusSummary StatusSummary { get; set; } = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public StatusStub()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public StatusStub(DomainStatusSummary statusSummary)
        {
            // A null summary is allowed; Generate then returns an empty fragment.
            this.StatusSummary = statusSummary;
        }

        /// <inheritdoc />
        public XmlDocumentFragment Generate(XmlDocument xml)
        {
            var fragment = xml.CreateDocumentFragment();

            if (this.StatusSummary != null)
            {
                // The markup is a fixed template; the label and icon spans are removed further
                // down when they have no value.
                fragment.InnerXml = "<div class='status'><span class='label'></span><span class='ui-icon'></span></div>";

                // Get components.
                var backgroundElement = (XmlElement)fragment.SelectNodes("*[@class=\"status\"]")[0];
                // The indexers assume the template above always contains these spans, so changing
                // its class names without updating these selectors breaks the lookups.
                var labelElement = (XmlElement)backgroundElement.SelectNodes("*[@class=\"label\"]")[0];
                var iconElement = (XmlElement)backgroundElement.SelectNodes("*[@class=\"ui-icon\"]")[0];

                // Assemble label.
                if (!string.IsNullOrWhiteSpace(this.StatusSummary.Label))
                {
                    // InnerText escapes the label, so markup in it is shown as plain text.
                    labelElement.InnerText = this.StatusSummary.Label;
                }
                else
                {
                    // If there is no label, remove the element
                    backgroundElement.RemoveChild(labelElement);
                }

                // Determine the icon class, if we have one.
                var iconClass = DashboardHelper.GetStatusIconClass(this.StatusSummary.Status);
                // A status level that has no icon class drops the icon span instead of leaving it
                // empty.
                if (!string.IsNullOrWhiteSpace(iconClass))
                {
                    DashboardHelper.AddClass(iconElement, iconClass);
                }
                else
                {
                    // If there is no icon, remove the element
                    backgroundElement.RemoveChild(iconElement);
                }

                // Set title, if we have one.
                if (!string.IsNullOrWhiteSpace(this.StatusSummary.Description))
                {
                    // A description that is empty or only whitespace adds no title tooltip.
                    backgroundElement.SetAttribute("title", this.StatusSummary.Description);
                }
            }

            // The fragment is empty when StatusSummary is null.
            return fragment;
        }
    }

    /// <summary>
    /// A list with an optional header, commands and items.
    /// </summary>
    public class DashboardList
        : IDashboardContent
    {
        /// <summary>
        /// ID of the list being generated, leave as empty string for a generated ID.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// List title, if required.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// A full set of dashboard commands which can apply against the list.
        /// </summary>
        public List<DashboardCommand> Commands { get; set; }

        /// <summary>
        /// A full set of dashboard items which are display within the list
        /// </summary>
        public List<DashboardListItem> Items { get; set; }

        /// <summary>
        /// Tree path of this item, if it should be selectable, leave as empty string if it should not be.
        /// </summary>
        public string TreePath { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public DashboardList()
        {
            // Both lists start empty, so callers can add to them straight away; Generate still
            // copes with null lists.
            this.Commands = new List<DashboardCommand>();
            this.Items = new List<DashboardListItem>();
        }

        /// <inheritdoc />
        public virtual XmlDocumentFragment Generate(XmlDocument xml)
        {
            // Create what we need.
            XmlDocumentFragment fragment = DashboardHelper.CreateFragment(xml, "<div class='primary-list'><div class='header'><span class='command-bar'></span><span class='title'></span></div><ul></ul></div>");

            // Get components
            var containerElement = (XmlElement)fragment.SelectNodes("div")[0];
            // All these lookups depend on the class names in the template string above.
            var headerElement = (XmlElement)containerElement.SelectNodes("*[@class=\"header\"]")[0];
            var headerTitleElement = (XmlElement)headerElement.SelectNodes("*[@class=\"title\"]")[0];
            var headerCommandBarElement = (XmlElement)headerElement.SelectNodes("*[@class=\"command-bar\"]")[0];
            var itemsElement = (XmlElement)containerElement.SelectNodes("ul")[0];

            // Handle ID
            if (!string.IsNullOrWhiteSpace(this.ID))
            {
                // With no ID, no id attribute is written at all.
                containerElement.SetAttribute("id", this.ID);
            }

            // Create header?
            if (
                (!string.IsNullOrWhiteSpace(this.Title))
                || (this.Commands != null && this.Commands.Any())
            )
            {
                // Create title?
                if (!string.IsNullOrWhiteSpace(this.Title))
                {
                    // The tree-path selection is attached only when there is a title, because the
                    // title span is the element that carries the behaviour.
                    headerTitleElement.InnerText = this.Title;

                    if (!string.IsNullOrWhiteSpace(this.TreePath))
                    {
                        // The title span gets the select-node behaviour for the given tree path.
                        DashboardHelper.AddSelectNodeBehavior(headerTitleElement, this.TreePath);
                    }
                }
                
                // Command bar.
                if (this.Commands != null && this.Commands.Any())
                {
                    // Commands render in list order inside the header's command bar.
                    foreach (var command in this.Commands)
                    {
                        // Each command generates against the shared document so its nodes can be
                        // appended here.
                        headerCommandBarElement.AppendChild(command.Generate(xml));
                    }
                }
            }
            else
            {
                // Remove the header element
                headerElement.ParentNode.RemoveChild(headerElement);
            }

            // Items
            if (this.Items != null)
            {
                // Items render in list order; a null Items list simply produces an empty ul.
                foreach (var item in this.Items)
                {
                    // Each item generates against the same document so its nodes can be appended
                    // to the list.
                    itemsElement.AppendChild(item.Generate(xml));
                }
            }

            return fragment;
        }
    }

    /// <summary>
    /// A list entry within the DashboardList.
    /// </summary>
    /// <remarks>
    /// If <see cref="StatusStub.StatusSummary"/> is defined and <see cref="DomainStatusSummary.Status"/> is <see cref="StatusLevel.Unspecified"/> it will not be shown.
    /// </remarks>
    public class DashboardListItem
        : IDashboardContent
    {
        /// <summary>
        /// ID of the generated item, leave as empty string for a generated ID.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Item icon, if required.
        /// If this is a path to an existing file, this file will be treated as an image, otherwise it will be treated as a URL.
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Optional title text, if set.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Optional status to show in the list item.
        /// </summary>
        public DomainStatusSummary StatusSummary { get; set; } = null;

        /// <summary>
        /// A full set of dashboard commands which can apply against the list item.
        /// </summary>
        public List<DashboardCommand> Commands { get; set; }

        /// <summary>
        /// Optional content of the dashboard item.
        /// </summary>
        public IDashboardContent InnerContent { get; set; } = null;

        /// <summary>
        /// Tree path of this item, if it should be selectable, leave as empty string if it should not be.
        /// </summary>
        public string TreePath { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public DashboardListItem()
        {
            // Only Commands is pre-filled; InnerContent, StatusSummary and Icon stay null unless
            // set.
            this.Commands = new List<DashboardCommand>();
        }

        /// <inheritdoc />
        public virtual XmlDocumentFragment Generate(XmlDocument xml)
        {
            // Create what we need.
            XmlDocumentFragment fragment = DashboardHelper.CreateFragment(xml, "<li class='primary-list-item'><div class='title-bar'><span class='command-bar'></span><span class='title'></span></div><div class='content'></div></li>");

            // Get components
            var containerElement = (XmlElement)fragment.SelectNodes("li")[0];
            // All these lookups depend on the class names in the template string above.
            var titleBarElement = (XmlElement)containerElement.SelectNodes("*[@class=\"title-bar\"]")[0];
            var titleBarTitleElement = (XmlElement)titleBarElement.SelectNodes("*[@class=\"title\"]")[0];
            var titleBarCommandBarElement = (XmlElement)titleBarElement.SelectNodes("*[@class=\"command-bar\"]")[0];
            var contentElement = (XmlElement)containerElement.SelectNodes("*[@class=\"content\"]")[0];
            
            // Handle ID
            if (!string.IsNullOrWhiteSpace(this.ID))
            {
                // With no ID, no id attribute is written at all.
                containerElement.SetAttribute("id", this.ID);
            }

            // Icon
            if (!string.IsNullOrWhiteSpace(this.Icon))
            {
                // An existing file path becomes an inline data URI; any other value is quoted and
                // used as given.
                string dataUri;

                // Test whether this is a file, or a URL.
                if (System.IO.File.Exists(this.Icon))
                {
                    // This is an image file.
                    dataUri = DashboardHelper.ImageFileToDataUri(this.Icon);
                }
                else
                {
                    // We are assuming this is a URL, no transformation required.
                    dataUri = $"'{this.Icon}'";
                }

                // The icon class is added so the stylesheet can make room for the background
                // image.
                DashboardHelper.AddClass(containerElement, "icon");
                // The value is already quoted or turned into a data URI, so it is passed into
                // url() without change.
                DashboardHelper.AddStyle(containerElement, "background-image", $"url({dataUri})");
            }

            // Status
            if (this.StatusSummary != null)
            {
                // The status is prepended, so it comes before the title bar inside the li.
                StatusStub status = new StatusStub(this.StatusSummary);
                // The status fragment is built against the same document so it can be inserted
                // here.
                containerElement.PrependChild(status.Generate(xml));
            }

            // Title?
            if (!string.IsNullOrWhiteSpace(this.Title))
            {
                // InnerText escapes the title.
                titleBarTitleElement.InnerText = this.Title;
            }
            
            // Unlike the list and the panel, the select behaviour is added here even when there is
            // no title, so the empty title span can still be clicked.
            if (!string.IsNullOrWhiteSpace(this.TreePath))
            {
                // The title span gets the select-node behaviour for the given tree path.
                DashboardHelper.AddSelectNodeBehavior(titleBarTitleElement, this.TreePath);
            }

            // Commands
            if (this.Commands != null)
            {
                // Commands render in list order inside the title bar's command bar.
                foreach (var command in this.Commands)
                {
                    // Each command generates against the shared document so its nodes can be
                    // appended here.
                    titleBarCommandBarElement.AppendChild(command.Generate(xml));
                }
            }

            // InnerContent?
            if (this.InnerContent != null)
            {
                // The inner content is nested inside the content div.
                contentElement.AppendChild(this.InnerContent.Generate(xml));
            }

            return fragment;
        }
    }

    /// <summary>
    /// Background colour which can be applied to the <see cref="DashboardPanel"/>.
    /// </summary>
    public enum PanelBackground
    {
        /// <summary>
        /// Standard background.
        /// </summary>
        Standard = 0,
        /// <summary>
        /// Primary background.
        /// </summary>
        Primary = 1,
    }

    /// <summary>
    /// A basic sized panel with commands and content.
    /// </summary>
    /// <remarks>
    /// If <see cref="StatusStub.StatusSummary"/> is defined and <see cref="DomainStatusSummary.Status"/> is <see cref="StatusLevel.Unspecified"/> it will not be shown.
    /// </remarks>
    public class DashboardPanel
        : IDashboardContent
    {
        /// <summary>
        /// ID of the panel being generated, leave as empty string for a generated ID.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Panel icon, if required.
        /// If this is a path to an existing file, this file will be treated as an image, otherwise it will be treated as a URL.
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Optional title text, if set.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Optional status to show in the panel.
        /// </summary>
        public DomainStatusSummary StatusSummary { get; set; } = null;

        /// <summary>
        /// A full set of dashboard commands which can apply against the panel.
        /// </summary>
        public List<DashboardCommand> Commands { get; set; }

        /// <summary>
        /// Optional content of the dashboard item.
        /// </summary>
        public IDashboardContent InnerContent { get; set; } = null;

        /// <summary>
        /// Special panel background to apply.
        /// </summary>
        public PanelBackground Background { get; set; } = PanelBackground.Standard;

        /// <summary>
        /// Tree path of this panel, if it should be selectable, leave as empty string if it should not be.
        /// </summary>
        public string TreePath { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public DashboardPanel()
        {
            // Only Commands is pre-filled; the other optional members stay null until set.
            this.Commands = new List<DashboardCommand>();
        }

        /// <inheritdoc />
        public XmlDocumentFragment Generate(XmlDocument xml)
        {
            // Create what we need.
            XmlDocumentFragment fragment = DashboardHelper.CreateFragment(xml, "<div class='panel'><div class='title-bar'><span class='command-bar'></span><span class='title'></span></div><div class='content'></div></div>");

            // Get components
            var containerElement = (XmlElement)fragment.SelectNodes("*[@class=\"panel\"]")[0];
            // All these lookups depend on the class names in the template string above.
            var titleBarElement = (XmlElement)containerElement.SelectNodes("*[@class=\"title-bar\"]")[0];
            var titleBarTitleElement = (XmlElement)titleBarElement.SelectNodes("*[@class=\"title\"]")[0];
            var titleBarCommandBarElement = (XmlElement)titleBarElement.SelectNodes("*[@class=\"command-bar\"]")[0];
            // The content div is where InnerContent is placed.
            var contentElement = (XmlElement)containerElement.SelectNodes("*[@class=\"content\"]")[0];
            
            // Handle ID
            if (!string.IsNullOrWhiteSpace(this.ID))
            {
                // With no ID, no id attribute is written at all.
                containerElement.SetAttribute("id", this.ID);
            }

            // Standard adds no class; each other enum value needs its own case below, or it adds
            // no class either.
            if (this.Background != PanelBackground.Standard)
            {
                switch (this.Background)
                {
                    case PanelBackground.Primary:
                        // The primary class selects the panel's primary background style.
                        DashboardHelper.AddClass(containerElement, "primary");
                        break;
                }
            }

            // Icon
            if (!string.IsNullOrWhiteSpace(this.Icon))
            {
                // An existing file path becomes an inline data URI; any other value is quoted and
                // used as given.
                string dataUri;

                // Test whether this is a file, or a URL.
                if (System.IO.File.Exists(this.Icon))
                {
                    // This is an image file.
                    dataUri = DashboardHelper.ImageFileToDataUri(this.Icon);
                }
                else
                {
                    // We are assuming this is a URL, no transformation required.
                    dataUri = $"'{this.Icon}'";
                }

                // The icon class is added so the stylesheet can make room for the background
                // image.
                DashboardHelper.AddClass(containerElement, "icon");
                // The value is already quoted or turned into a data URI, so it is passed into
                // url() without change.
                DashboardHelper.AddStyle(containerElement, "background-image", $"url({dataUri})");
            }

            // Status
            if (this.StatusSummary != null)
            {
                // The status is prepended, so it comes before the title bar inside the panel.
                StatusStub status = new StatusStub(this.StatusSummary);
                // The status fragment is built against the same document so it can be inserted
                // here.
                containerElement.PrependChild(status.Generate(xml));
            }

            // Title?
            if (!string.IsNullOrWhiteSpace(this.Title))
            {
                // InnerText escapes the title.
                titleBarTitleElement.InnerText = this.Title;
                
                // The tree-path selection is attached only when there is a title, because the
                // title span is the element that carries the behaviour.
                if (!string.IsNullOrWhiteSpace(this.TreePath))
                {
                    // The title span gets the select-node behaviour for the given tree path.
                    DashboardHelper.AddSelectNodeBehavior(titleBarTitleElement, this.TreePath);
                }
            }

            // Commands
            if (this.Commands != null)
            {
                // Commands render in list order inside the title bar's command bar.
                foreach (var command in this.Commands)
                {
                    // Each command generates against the shared document so its nodes can be
                    // appended here.
                    titleBarCommandBarElement.AppendChild(command.Generate(xml));
                }
            }

            // InnerContent?
            if (this.InnerContent != null)
            {
                // The inner content is nested inside the content div.
                contentElement.AppendChild(this.InnerContent.Generate(xml));
            }

            return fragment;
        }
	}

	/// <summary>
	/// A string of text to show in the dashboard.
	/// </summary>
	public class DashboardText
	   : IDashboardContent
	{
        /// <summary>
        /// The text, can use any formatting using space, new lines are required for blocks to be rendered separately.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public DashboardText()
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public DashboardText(string text)
        {
            // The text is stored as given; it is split into paragraphs only when Generate runs.
            this.Text = text;
        }

        /// <inheritdoc />
        public XmlDocumentFragment Generate(XmlDocument xml)
        {
            // New lines in the text separate the paragraph blocks that are rendered.
            return DashboardHelper.ToParagraphs(xml, this.Text);
        }
    }
    /// <summary>
    /// A hyperlink.
    /// </summary>
    public class DashboardLink
       : IDashboardContent
    {
        /// <summary>
        /// The displayed text.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The link to define.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public DashboardLink()
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public DashboardLink(string name, string url)
        {
            // The name is shown as the link text and is escaped through InnerText when generated.
            this.Name = name;
            // The URL is written as the href attribute, with no further processing.
            this.Url = url;
        }

        /// <inheritdoc />
        public XmlDocumentFragment Generate(XmlDocument xml)
        {
            // The link is wrapped in a fragment so it matches the IDashboardContent contract.
            var fragment = xml.CreateDocumentFragment();

            var anchor = xml.CreateElement("a");
            // InnerText escapes the displayed name.
            anchor.InnerText = this.Name;
            anchor.SetAttribute("href", this.Url);
            // The link always opens in a new browsing context.
            anchor.SetAttribute("target", "_blank");

            // The anchor is the only node in the fragment.
            fragment.AppendChild(anchor);

            // The fragment holds just the single anchor element.
            return fragment;
        }
    }
}
