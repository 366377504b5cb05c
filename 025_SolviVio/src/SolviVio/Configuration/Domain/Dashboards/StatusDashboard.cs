using System.IO;
using System.Xml;

namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// Dashboard for presenting the status summary.
    /// </summary>
    public class StatusDashboard
    {
        /// <summary>
        /// Where the dashboard contents that are visible to all users are defined.
        /// </summary>
        public DashboardContentCollection Contents { get; set; }
        /// <summary>
        /// If > 0, advises the client to call <see cref="UpdateCommand"/> every <see cref="RefreshInterval"/> milliseconds.
        /// </summary>
        public int RefreshInterval { get; set; } = 0;
        /// <summary>
        /// The command to call if <see cref="RefreshInterval"/> is > 0. See also <see cref="ClientDirectiveType.Command"/>
        /// </summary>
        public string UpdateCommand { get; set; }
        /// <summary>
        /// Will show errors that occur when loading parts of the dashboard to the user.
        /// If this is false, they will be silently dropped.
        /// </summary>
        public bool ShowUserErrors { get; set; } = false;

        /// <summary>
        /// Constructor
        /// </summary>
        public StatusDashboard()
        {
            // Contents starts non-null so the AddContent extension methods can add to it without a
            // null check; Generate still tolerates it being set to null later.
            this.Contents = new DashboardContentCollection();
        }

        /// <summary>
        /// Generates the dashboard contents to an XML document.
        /// </summary>
        /// <returns></returns>
        public virtual XmlDocument Generate()
        {
            // Initialize a document.
            var document = new XmlDocument();
            // The single div is the document element, so every generated fragment must be appended
            // under it rather than to the document itself.
            var container = document.CreateElement("div");
            document.AppendChild(container);

            // Apply initial settings.
            container.SetAttribute("data-usererrors", this.ShowUserErrors ? "true" : "false");

            // The update attributes are written only for a positive interval; with zero or a
            // negative value the client gets no refresh hints even if UpdateCommand is set.
            if (this.RefreshInterval > 0)
            {
                // UpdateCommand is not checked here, so a positive interval with no command still
                // emits the refresh interval.
                container.SetAttribute("data-updatecommand", this.UpdateCommand);
                container.SetAttribute("data-refreshinterval", this.RefreshInterval.ToString());
            }
            
            // Create contents
            if (this.Contents != null)
            {
                // Contents generate against this same document, because nodes created by one
                // XmlDocument cannot be appended to another.
                container.AppendChild(this.Contents.Generate(document));
            }

            return document;
        }

        /// <summary>
        /// Returns the HTML for rendering this content.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The output is rebuilt on every call, so it always reflects the current property
            // values.
            var document = this.Generate();

            // No XML declaration is written, so the result can be dropped straight into HTML;
            // indenting only affects whitespace.
            var writerSettings = new System.Xml.XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = true,
            };

            using (var stringWriter = new System.IO.StringWriter())
            using (var xmlWriter = System.Xml.XmlWriter.Create(stringWriter, writerSettings))
            {
                // The writer is flushed before the buffer is read, because XmlWriter may still
                // hold output that is not yet in the StringWriter.
                document.WriteTo(xmlWriter);
                xmlWriter.Flush();
                return stringWriter.GetStringBuilder().ToString();
            }
        }
    }
}
