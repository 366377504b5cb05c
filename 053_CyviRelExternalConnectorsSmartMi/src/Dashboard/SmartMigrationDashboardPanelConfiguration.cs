/*
 * Builds the dashboard's Configuration panel as an HTML fragment. CreateConfigurationPanel writes
 * nested divs into an in-memory StringWriter through an HtmlTextWriter. It picks a yellow or green
 * status icon from ConfigurationComplete and fills the body with one div per line returned by
 * GenerateConfigurationContent. GenerateConfigurationContent reads the vault application check,
 * report class, repository filter criteria and object type, and turns each into a readable line.
 * The finished markup string becomes the panel's custom content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI;
using SolviVio.Configuration.Domain.Dashboards;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Appl = CyviRel.Extensibility.Applications;
using Cfg = SolviVio.Configuration;
using COMAPI = SolviVio.Common;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;
namespace CyviRel.ExternalConnectors.SmartMigration.Dashboard
{
    /// <summary>
    /// Holds only static helpers and no fields, so each call builds its output from its arguments
    /// alone.
    /// </summary>
    internal class SmartMigrationDashboardPanelConfiguration
    {
        /// <summary>
        /// Produces a panel with a header row (status icon plus the title "Configuration") above a
        /// body that lists the settings text. The wrapper's Configuration is read twice: once for
        /// the completeness check and once for the text lines.
        /// </summary>
        internal static DashboardPanel CreateConfigurationPanel(ConfiguredInstanceData<SmartMigrationMultiConfiguration> configuration, IApplicationContext applicationContext)
        {

            DashboardPanel panel = new DashboardPanel();
            // create the panel and set it's contents.
            StringWriter stringWriter = new StringWriter();
            // The markup is read from stringWriter only after this block ends, when every tag
            // opened inside it has been closed.
            using (HtmlTextWriter writer = new HtmlTextWriter(stringWriter))
            {

                // Start the template panel with some designed code            
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "12px");
                // Outer bordered box, closed by the last RenderEndTag in the using block.
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                // ROW 1
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "WhiteSmoke");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                writer.AddStyleAttribute("border-bottom", "1px solid lightgrey");
                // Header row, holding the floated title div and a clearing div.
                writer.RenderBeginTag(HtmlTextWriterTag.Div);           
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
                writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "16px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "5px 0px 10px 10px"); // border-box
                writer.AddStyleAttribute("float", "left");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                // The trailing space makes the colour appended below a second class name, for
                // example "ui-icon circle-green".
                string iconClass = "ui-icon ";

                // Only two outcomes here: yellow when the configuration is incomplete, green
                // otherwise.
                if (!configuration.Configuration.ConfigurationComplete(applicationContext))
                {
                    iconClass += "circle-yellow";
                }
                else
                {
                    iconClass += "circle-green";
                }

                writer.AddStyleAttribute("line-height", "24px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "4px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginRight, "12px");
                writer.AddAttribute(HtmlTextWriterAttribute.Class, iconClass);
                writer.AddStyleAttribute("float", "left");
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                // An empty span; its look comes entirely from the class and styles queued above.
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.RenderEndTag();
                writer.Write("Configuration");

                // Closes the floated title div. The empty clear:both div after it makes the header
                // row extend below the floated content.
                writer.RenderEndTag();
                writer.AddStyleAttribute("clear", "both");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.RenderEndTag();

                writer.RenderEndTag();

                // Writing box contents
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "2px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "12px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
                // Body box that receives one div per settings line.
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                List<string> contentRows = GenerateConfigurationContent(configuration.Configuration, applicationContext);

                foreach (string content in contentRows)
                {
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "6px");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "6px");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    // WriteEncodedText HTML-encodes each line, so the quotes in a line such as
                    // Report location: "Vault" are written as entities and shown as text.
                    writer.WriteEncodedText(content);
                    writer.RenderEndTag();
                }

                writer.RenderEndTag();

                writer.RenderEndTag();

            }
            // The whole markup string becomes the panel content in one piece.
            panel.InnerContent = new DashboardCustomContent(stringWriter.ToString());
            return panel;
        }
        
        /// <summary>
        /// Creates a collection of texts that shows the settings that could concern the user
        /// </summary>
        /// <returns>A collection of texts that shows the settings that could concern the user</returns>
        internal static List<string> GenerateConfigurationContent(SmartMigrationMultiConfiguration configuration, IApplicationContext applicationContext)
        {
            // Lines are added in a fixed order: missing vault app, report location, date filter,
            // excluded types, accepted types, object type. The report location and object type
            // lines are always added, and the others only when they apply. Example: no missing
            // app, no date, ignored {".tmp", ".bak"}, no accepted types and ObjectType.Managed
            // give three lines.
            List<string> content = new List<string>();

            string missingApp;
            // On a false result the out parameter names the missing application, and only that one
            // name is reported.
            if(!configuration.ValidateVaultAppInstallation(applicationContext, out missingApp))
           {
                content.Add($"Required vault application \"{missingApp}\" is missing.");
           }

            // An empty class reference shows "Not selected" instead of an alias.
            if (configuration.ReportCriteria.ReportClass.IsEmpty)
            {
                content.Add("Report location: \"Vault\" (Class: Not selected)");
            }
            else
            {
                content.Add($"Report location: \"Vault\" (Class: {configuration.ReportCriteria.ReportClass.Alias})");
            }

            var criteria = configuration.MigrationConfiguration.ExternalRepository.RepositoryFilterCriteria;

            // The filter date is nullable, so the line appears only when a date is set; its text
            // follows the current culture's date format.
            if (criteria.FilterLastModifiedDate.HasValue)
            {
                content.Add("Date range: Newer than " + criteria.FilterLastModifiedDate.ToString());
            }

            if (criteria.IgnoredFileExtensions.Count > 0)
            {
                // Example: ignored {".tmp", ".bak"} gives "Excluded file types: .tmp, .bak".
                string fileExclusions = "Excluded file types: " + string.Join(", ", criteria.IgnoredFileExtensions);
                content.Add(fileExclusions);
            }

            if (criteria.AcceptedFileExtensions.Count > 0)
            {
                string fileInclusions = "Accepted file types: " + string.Join(", ", criteria.AcceptedFileExtensions);
                content.Add(fileInclusions);
            }

            // Any ObjectType value other than Managed, Unmanaged or Both falls through to "Not
            // selected".
            if (configuration.MigrationConfiguration.ObjectType == ObjectType.Managed)
            {
                content.Add("Object type: Migrate managed objects");
            }
            else if (configuration.MigrationConfiguration.ObjectType == ObjectType.Unmanaged)
            {
                content.Add("Object type: Migrate unmanaged objects");
            }
            else if (configuration.MigrationConfiguration.ObjectType == ObjectType.Both)
            {
                content.Add("Object type: Migrate managed and unmanaged objects");
            }
            else
            {
                content.Add("Object type: Not selected");
            }

            return content;
        }
    }
}
