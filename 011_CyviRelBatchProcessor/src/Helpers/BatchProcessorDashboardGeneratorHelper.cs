/*
 * Builds HTML warning panels for a status dashboard and adds them to a dashboard content
 * collection. CreateWarningListPanel renders a grey box holding a warning icon, a title, a
 * right-floated Refresh link made by AddButton, and a bulleted list, then wraps the markup in a
 * DashboardPanel. Each Add...IfNecessary method tests one condition and adds a panel only when it
 * holds: outdated vault apps, a .NET Framework older than the required minimum, or a marker
 * setting stored for the instance. Titles, items and button labels are written as encoded text, so
 * they are HTML-escaped.
 */
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.Utilities;
using SolviVio.Configuration.Domain.Dashboards;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace CyviRel.BatchProcessor.Helpers
{
    /// <summary>
    /// Provides helper methods to generate warning dashboard panels with a list of detail items and a refresh button.
    /// </summary>
    public static class BatchProcessorDashboardGeneratorHelper
    {
        /// <summary>
        /// The threshold that AddDotNetFrameworkWarningIfNecessary compares the installed framework
        /// version against.
        /// </summary>
        internal static DotNetFrameworkDetection.DotNetVersion MinimumRequiredDotNetFrameworkVersion { get; } = DotNetFrameworkDetection.DotNetVersion.Net472;

        public static IDashboardContent CreateWarningListPanel(string warningTitle, List<string> warningItems, string refreshCommand)
        {
            // Collects the generated markup, which is read at the end once every tag has been
            // closed.
            var writer = new StringWriter();

            using (var html = new HtmlTextWriter(writer))
            {
                // HtmlTextWriter queues attributes and styles and applies them to the next
                // RenderBeginTag call, so each group of Add calls must come directly before the
                // tag it styles. This group styles the outer div.
                html.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f1f1f1");
                html.AddStyleAttribute(HtmlTextWriterStyle.Padding, "6px 12px");
                html.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
                html.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "13px");
                html.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "400");
                html.RenderBeginTag(HtmlTextWriterTag.Div);
                {
                    // The icon span has no text and is shown only through its CSS classes.
                    html.AddAttribute(HtmlTextWriterAttribute.Class, "ui-icon ui-icon-medium ui-icon-warning-alt");
                    html.AddStyleAttribute(HtmlTextWriterStyle.Margin, "0 6px 0 0");
                    html.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                    html.AddStyleAttribute("line-height", "24px");
                    html.RenderBeginTag(HtmlTextWriterTag.Span);
                    html.RenderEndTag();
                }
                {
                    html.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                    html.AddStyleAttribute("line-height", "24px");
                    html.RenderBeginTag(HtmlTextWriterTag.Span);
                    html.WriteEncodedText(warningTitle);
                    html.RenderEndTag();
                }
                {
                    // Right-floated container for the Refresh link; nowrap, hidden overflow and
                    // ellipsis keep it on a single line.
                    html.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
                    html.AddStyleAttribute(HtmlTextWriterStyle.Top, "-2px");
                    html.AddStyleAttribute(HtmlTextWriterStyle.Display, "inline-block");
                    html.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "right");
                    html.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "hidden");
                    html.AddStyleAttribute(HtmlTextWriterStyle.TextOverflow, "ellipsis");
                    html.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                    html.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                    html.AddStyleAttribute("float", "right");
                    html.RenderBeginTag(HtmlTextWriterTag.Span);
                    // When refreshCommand is null or empty, AddButton renders no link, so the
                    // label shows but cannot be clicked.
                    AddButton(html, "command", "Refresh", refreshCommand);
                    html.RenderEndTag();
                }
                {
                    html.RenderBeginTag(HtmlTextWriterTag.Ul);
                    {
                        // warningItems must not be null. An empty list produces an empty ul, and
                        // each item is HTML-encoded into its own li.
                        foreach (var item in warningItems)
                        {
                            html.RenderBeginTag(HtmlTextWriterTag.Li);
                            html.WriteEncodedText(item);
                            html.RenderEndTag();
                        }
                    }
                    html.RenderEndTag();
                }
                html.RenderEndTag();
            }

            // The finished markup becomes the custom inner content of a single dashboard panel.
            return new DashboardPanel()
            {
                InnerContent = new DashboardCustomContent(writer.ToString())
            };
        }

        public static void AddOutdatedApplicationsWarningsIfNecessary(DashboardContentCollection contents,
            string installedApp,
            List<ApplicationInfo> outOfDateApps,
            IApplicationContext applicationContext,
            bool successfullyRetrievedInstalledVaultApps,
            string refreshCommand)
        {
            // Both conditions must hold: no panel is added when the list is empty or when
            // retrieving the installed vault apps failed.
            if (outOfDateApps.Count > 0 && successfullyRetrievedInstalledVaultApps)
            {
                var warningItems = new List<string>();

                using (var writer = new StringWriter())
                {
                    using (var html = new HtmlTextWriter(writer))
                    {
                        foreach (var oa in outOfDateApps)
                        {
                            // Each entry shows the app name followed by its version in brackets.
                            // For example, an app "Foo" at version "2.0" becomes "Foo (2.0)".
                            warningItems.Add($"{oa.Name} ({oa.Version})");
                        }
                    }
                }

                contents.Add(
                    CreateWarningListPanel(
                        $"Please update these vault apps for {installedApp} to work correctly:",
                        warningItems,
                        refreshCommand));
            }
        }

        /// <summary>
        /// Creates a warning panel on the status dashboard if the installed .NET Framework version is older than the required minimum.
        /// </summary>
        /// <param name="application">The Batch Processor Application instance.</param>
        /// <param name="contents">The status dashboard contents.</param>
        /// <param name="serviceName">The app name.</param>
        public static void AddDotNetFrameworkWarningIfNecessary(IBatchProcessorApplication application, DashboardContentCollection contents, string serviceName)
        {
            // The enum values are compared by their underlying numbers, so the declaration order
            // of DotNetVersion decides which versions count as older.
            var minimumVersion = MinimumRequiredDotNetFrameworkVersion;
            var installedVersion = application.InstalledDotNetFrameworkVersion;

            if (installedVersion < minimumVersion)
            {
                contents.Add(IntelligenceServiceDashboardGenerator.CreateWarningPanel(
                    $"{serviceName} requires Microsoft .NET Framework "
                    + $"{DotNetFrameworkDetection.GetDotNetFrameworkAsString(minimumVersion)} "
                    + $"or later. The newest version found on this computer is "
                    + $"{(installedVersion == DotNetFrameworkDetection.DotNetVersion.NotFound ? "older than Microsoft .NET Framework 4.5. " : ("Microsoft .NET Framework " + DotNetFrameworkDetection.GetDotNetFrameworkAsString(installedVersion) + ". "))}"
                    + $"Please refer to the \"{serviceName} - Getting Started\" document on how to upgrade."));
            }
        }

        /// <summary>
        /// Creates a warning panel on the status dashboard if an instance that is being used is dated.
        /// </summary>
        /// <param name="instanceId">The current instance Id.</param>
        /// <param name="applicationContext">The current application context.</param>
        /// <param name="contents">The status dashboard contents.</param>
        /// <param name="serviceName">The app name.</param>
        public static void AddRecreateInstanceWarningIfNecessary(string instanceId, IApplicationContext applicationContext, DashboardContentCollection contents, string serviceName)
        {
            try
            {
                // Reads the instance's shared settings from system named-value storage. The
                // "{id}.SharedSettings" key follows the same pattern that
                // JsonStateHelpers.SetMinimal writes to.
                var instanceSettings = applicationContext.PermanentVault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemSettings, $"{instanceId}.SharedSettings");

                // Add warning to dashboard regarding recreation of instance.
                if (instanceSettings.Contains("DryRunStartTime"))
                {
                    // The mere presence of the DryRunStartTime key marks the instance as outdated;
                    // its value is never read.
                    contents.Add(IntelligenceServiceDashboardGenerator.CreateWarningPanel($"The structure of the {serviceName} instance is outdated and should be recreated."));
                }
            }
            catch (Exception)
            {
                // Any failure while reading the settings or adding the panel is swallowed, so the
                // dashboard is built without this warning.
                return;
            }
        }

        /// <summary>
        /// Renders an optional anchor with the given class and data-command, containing an empty
        /// offset span followed by the encoded label.
        /// </summary>
        public static void AddButton(HtmlTextWriter writer, string containerClass, string content, string command)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Class, containerClass);
            // The same null-or-empty test guards the attribute, the opening tag and the closing
            // tag, so begin and end tags stay balanced.
            if (!String.IsNullOrEmpty(command))
            {
                writer.AddAttribute("data-command", command);
            }
            writer.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "12px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "16px");
            if (!String.IsNullOrEmpty(command))
            {
                // With no command, no anchor is opened, so the queued class, margin and font-size
                // are applied to the span below instead.
                writer.RenderBeginTag(HtmlTextWriterTag.A);
            }
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Top, "3px");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.RenderEndTag();
            // The label follows the closed empty span and sits inside the anchor whenever one was
            // opened.
            writer.WriteEncodedText(content);
            if (!String.IsNullOrEmpty(command))
            {
                writer.RenderEndTag();
            }
        }
    }
}
