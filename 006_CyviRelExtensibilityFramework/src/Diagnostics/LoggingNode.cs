/*
 * Exposes logging settings as a configuration domain node with configuration, a dashboard, a
 * status summary and commands. Every read goes through the diagnostics object's LogController, so
 * each call sees whatever configuration the controller currently holds. Saving deserializes and
 * validates the submitted text, stores it through the controller, then asks clients to refresh
 * their dashboard, commands and status. The RefreshAll command's ID is also the dashboard's update
 * command, which ties periodic dashboard refreshes to the same client updates. Remaining commands
 * come from a LogDownloadDashboard built for the diagnostics' application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using System.Diagnostics;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.JsonEditor;
using Newtonsoft.Json;
using System.Security;

namespace CyviRel.Extensibility.Framework.Diagnostics
{
	public class LoggingNode<TLoggingConfiguration>
        : ConfigurationDomainNode
        where TLoggingConfiguration : class, ILoggingConfiguration, new()
    {
        private readonly ILogger logger = LogManager.GetLogger(typeof(LoggingNode<TLoggingConfiguration>));

        private VaultApplicationDiagnostics<TLoggingConfiguration> diagnostics;
        private LogDownloadDashboard downloadDashboard;

        /// <summary>
        /// Read fresh on every access rather than cached, so it can be null and callers guard with
        /// ?. or a null check.
        /// </summary>
        private TLoggingConfiguration Configuration
        {
            get
            {
                return this.diagnostics.LogController.Configuration;
            }
        }

        private LogController<TLoggingConfiguration> LogController =>
            this.diagnostics.LogController;

        /// <summary>
        /// Command that triggers the clients to update themselves.
        /// </summary>
        private CustomDomainCommand RefreshAllCommand { get; }

        /// <summary>
        /// A null diagnostics throws ArgumentNullException before any field is set, because
        /// Configuration and LogController dereference it on every call.
        /// </summary>
        public LoggingNode(VaultApplicationDiagnostics<TLoggingConfiguration> diagnostics)
        {
            if (diagnostics == null)
                throw new ArgumentNullException(nameof(diagnostics));

            this.diagnostics = diagnostics;

            // The "RefreshAll" ID is what GetDashboardContent assigns as UpdateCommand, so
            // dashboard-triggered updates land in RefreshAll.
            RefreshAllCommand = new CustomDomainCommand
            {
                ID = "RefreshAll",
                Execute = RefreshAll
            };

            // The download dashboard supplies the remaining commands this node returns from
            // GetCommands.
            downloadDashboard = new LogDownloadDashboard(diagnostics.Application);
        }

        /// <summary>
        /// Advertises configuration, dashboard, status summary and commands; the overrides below
        /// supply each of these.
        /// </summary>
        public override ConfigurationDomain.Capabilities GetCapabilities()
        {
            return
                ConfigurationDomain.Capabilities.OffersConfiguration |
                ConfigurationDomain.Capabilities.HasDashboard |
                ConfigurationDomain.Capabilities.StatusSummary |
                ConfigurationDomain.Capabilities.HasCommands;
        }

        public override string GetID()
        {
            return "Logging";
        }

        public override string GetName(IConfigurationRequestContext context)
        {
            return "Logging";
        }

        public override string GetDescription(IConfigurationRequestContext context)
        {
            return "Enables managing Vault Application logging targets and output.";
        }

        /// <summary>
        /// The refresh command is yielded here so that the dashboard's UpdateCommand ID can be
        /// reached.
        /// </summary>
        public override IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
        {
            // GetCommands is an iterator, so this logging and the yields run only when the caller
            // enumerates the result, not when the method is called.
            logger.Debug($"Providing commands for user {context.CurrentUserID}.");

            yield return RefreshAllCommand;

            foreach (var command in downloadDashboard.GetCommands(context))
            {
                yield return command;
            }
        }

        public override string GetDashboardContent(IConfigurationRequestContext context)
        {
            logger.Debug($"Generating dashboard for user {context.CurrentUserID}.");

            //Create a new dashboard:
            var statusDashboard = new StatusDashboard();

            //Let the dashboard decide when to update itself:
            statusDashboard.UpdateCommand = RefreshAllCommand.ID;

            // The dashboard refreshes itself on this interval by running the command named in
            // UpdateCommand.
            statusDashboard.RefreshInterval = 60;

            //Create a dashboard panel:
            var dashboardPanel = new DashboardPanel
            {
                Title = $"Logging Status",

                // The top status icon for the whole dashboard is the worst among any panels.
                StatusSummary = new DomainStatusSummary()
                {
                    Label = Configuration?.Enabled ?? false ? "Enabled" : "Disabled",
                    Status = Configuration?.Enabled ?? false ? DomainStatus.Enabled : DomainStatus.Disabled
                }
            };
            
            // With no configuration loaded, the panel is never added, so the rendered dashboard
            // holds no panel at all, not even the Disabled summary built above.
            if (Configuration != null)
            {
                // OrderByDescending on a bool puts true first, so enabled targets come before
                // disabled ones and each group is sorted by name. For example, A (disabled), C
                // (enabled) and B (enabled) come out as B, C, A.
                var targets = Configuration.GetAllLogTargetConfigurations()
                    .OrderByDescending(t => t.Enabled).ThenBy(t => t.Name);

                var rowsHtml = "";
                foreach (var target in targets)
                {
                    var icon = target.Enabled ? "ok" : "disabled";
                    // Each row reads "Target:" with an ok or disabled icon and "Name (TypeName)";
                    // TableRowHtml escapes the text.
                    rowsHtml += TableRowHtml("Target", target.Name + " (" + target.TypeName + ")", icon);
                }
                

                dashboardPanel.InnerContent = new DashboardCustomContent(TableHtml(rowsHtml));

                statusDashboard.AddContent(dashboardPanel);
            }

            // Render the status dashboard as a string that can be sent to the client.
            return statusDashboard.ToString();
        }

        /// <summary>
        /// Schema, stored configuration and saving are all delegated to LogController; this node
        /// only adds logging.
        /// </summary>
        public override Schema GetConfigurationSchema(IConfigurationRequestContext context)
        {
            logger.Debug($"Providing configuration schema for user {context.CurrentUserID}.");
            return LogController.GetConfigurationSchema(context);
        }

        public override string GetConfiguration(IConfigurationRequestContext context)
        {
            logger.Debug($"Providing redacted configuration for user {context.CurrentUserID}.");
            return LogController.LoadRedactedText(context);
        }

        public override void SaveConfiguration(
            IConfigurationRequestContext context, string configuration, ClientOperations clientOps)
        {
            // Deserializing first means malformed text throws before anything is saved.
            var config = LogController.Deserialize(configuration);

            // An invalid configuration aborts the save with a generic exception. The detailed
            // findings in result are not included; they are reachable only through Validate.
            if (!ValidateConfigurationAttributes(context.Vault, config, out var result))
            {
                throw new Exception("The configuration is invalid.");
            }

            //Save the configuration without sensitive information (so that it won't be visible to anyone going through vault app configs).
            LogController.SaveRedactedConfiguration(context, configuration);

            logger.Info($"Logging configuration saved by user {context.CurrentUserID}.");

            //No need to update the domain definition since it won't change.

            //Trigger client updates:

            //Update dashboard:
            clientOps.UpdateDashboard();

            // Commands and status are refreshed along with the dashboard, because the Enabled flag
            // drives the status label.
            clientOps.UpdateCommands();
            clientOps.UpdateStatus();
        }

        public override IEnumerable<ValidationFinding> Validate(IConfigurationRequestContext context, string configuration = null)
        {
            try
            {
                TLoggingConfiguration config;

                // A blank or whitespace configuration means validate the stored one, which may be
                // null if nothing is loaded.
                if (string.IsNullOrWhiteSpace(configuration))
                {
                    logger.Debug($"Validating stored configuration for user {context.CurrentUserID}.");
                    config = this.Configuration;
                }
                else
                {
                    logger.Debug($"Validating provided configuration for user {context.CurrentUserID}.");
                    config = LogController.Deserialize(configuration);
                }

                var result = new ValidationResultForValidation();
                // Only the findings collected in result are returned; the boolean outcome is not
                // used here.
                ValidateConfigurationAttributes(context.Vault, config, out result);

                return result.GetAsValidationFindings();
            }
            catch (Exception e)
            {
                // Any failure, including a deserialization error, becomes a single Error finding
                // carrying the message and stack trace, so Validate itself does not throw.
                var message = new ValidationFinding(ValidationFindingType.Error, "Configuration", e.Message + "\n\n" + e.StackTrace);
                return new ValidationFinding[] { message };
            }
        }

        /// <summary>
        /// Virtual so derived nodes can add checks; returns the validator's verdict and fills
        /// result with its findings.
        /// </summary>
        protected virtual bool ValidateConfigurationAttributes(
            Vault vault,
            TLoggingConfiguration config,
            out ValidationResultForValidation result)
        {
            var valid = true;
            result = new ValidationResultForValidation();

            //Validate structure:
            var mdStructureValidator = new MetadataStructureValidator();
            // The node ID "Logging" is passed as the item identifier the findings are reported
            // under.
            valid = mdStructureValidator.ValidateItem(vault, this.GetID(), config, result);
            logger.Debug($"Configuration validated. Valid: {valid}");

            return valid;
        }

        public override DomainStatusSummary GetStatusSummary(IConfigurationRequestContext context)
        {
            var status = new DomainStatusSummary();

            // Uses the same rule as the dashboard label: a null configuration counts as Disabled.
            if (Configuration?.Enabled ?? false)
            {
                status.Status = DomainStatus.Enabled;
                status.Label = "Enabled";
            }
            else
            {
                status.Status = DomainStatus.Disabled;
                status.Label = "Disabled";
            }

            logger.Debug($"Providing status summary to user {context.CurrentUserID}. Status: {status.Label}");

            return status;
        }

        /// <summary>
        /// Handler for commands to refresh all content.
        /// </summary>
        private void RefreshAll(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            // Handler for the RefreshAll command; it only asks the client to re-fetch, and no
            // server state changes.
            logger.Debug($"Refresh All. User: {context.CurrentUserID}");

            //Refresh content in all relevant areas:
            clientOps.UpdateDashboard();
            clientOps.UpdateCommands();
            clientOps.UpdateStatus();
        }

        private string HtmlEscape(string str)
        {
            // SecurityElement.Escape replaces <, >, &, " and ' with XML entities before text is
            // placed into the markup.
            return SecurityElement.Escape(str);
        }

        private string SimplePanelHtml(string title, string contentHtml)
        {
            var divStyle = "margin: 24px 0px;";
            var titleStyle = "background-color: #e5e5e5;font-size: 16px;font-weight: 500;color: #333;padding: 3px 12px;";
            var contentStyle = "border:1px solid #e5e5e5;";

            return $"<div style='{divStyle}'>" +
                    $"<div style='{titleStyle}'>{HtmlEscape(title)}</div>" +
                    $"<div style='{contentStyle}'>" +
                        contentHtml +
                    $"</div>" +
                   $"</div>";
        }

        private string TableHtml(string rowsHtml)
        {
            return
                $"<table style='margin: 12px 24px; color:#444;font-size:12px;'>" +
                    $"<tbody>" +
                        rowsHtml +
                    $"</tbody>" +
                 $"</table>";
        }

        /// <summary>
        /// Builds one table row of a label and a value. key gets a trailing colon; for example,
        /// "Target" renders as "Target:". key, value and cmdName are escaped, while icon and cmdId
        /// are inserted as given.
        /// </summary>
        private string TableRowHtml(string key, string value, string icon = null, string cmdId = null, string cmdName = null)
        {
            string iconHtml = "";
            string iconStyle = "";
            if (!string.IsNullOrWhiteSpace(icon))
            {
                // The icon name becomes part of a CSS class, so "ok" yields ui-icon-ok. The extra
                // left padding separates the value text from the icon only when an icon is shown.
                iconHtml = $"<span class='ui-icon ui-icon-{icon} ui-icon-tiny'></span>";
                iconStyle = $"padding-left:6px;";
            }

            string cmdHtml = "";
            // A command link is rendered only when both cmdId and cmdName are non-blank; its
            // data-command attribute carries the command ID.
            if (!string.IsNullOrWhiteSpace(cmdId) && !string.IsNullOrWhiteSpace(cmdName))
            {
                cmdHtml = $"<a style='padding-left:6px;' data-command='{cmdId}'>{HtmlEscape(cmdName)}</a>";
            }

            return
                $"<tr style='padding:2px;'>" +
                    $"<td style='width:120px;padding:3px;'>{HtmlEscape(key + ":")}</td>" +
                    $"<td style='padding:3px;'>{iconHtml}<span style='{iconStyle}'>{HtmlEscape(value)}</span>{cmdHtml}</td>" +
                $"</tr>";
        }
    }
}
