/*
 * Exposes a diagnostics branch in the configuration domain tree whose only child is a logging node
 * built from the same diagnostics object. The dashboard lists each child from GetSubDomainNodes as
 * an item whose tree path is this node's ID and the child's ID joined by a dot. An item gets a
 * select command only when the child reports it can produce dashboard content.
 */
using System.Collections.Generic;
using System;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Domain;
using System.Linq;

namespace CyviRel.Extensibility.Framework.Diagnostics
{
    /// <summary>
    /// The type parameter is passed through to the logging node, so both work on the same
    /// configuration class.
    /// </summary>
    public class DiagnosticsNode<TLoggingConfiguration>
        : ConfigurationDomainNode where TLoggingConfiguration : class, ILoggingConfiguration, new()
    {
        private readonly VaultApplicationDiagnostics<TLoggingConfiguration> diagnostics;
        public LoggingNode<TLoggingConfiguration> LoggingNode { get; }

        public DiagnosticsNode(VaultApplicationDiagnostics<TLoggingConfiguration> diagnostics)
        {
            if (null == diagnostics)
                throw new ArgumentNullException(nameof(diagnostics));
            // Store the things.
            this.diagnostics = diagnostics;

            // The child is created once here and reused, so every call to GetSubDomainNodes
            // returns this same instance.
            LoggingNode = new LoggingNode<TLoggingConfiguration>(diagnostics);
        }

        public override ConfigurationDomain.Capabilities GetCapabilities()
            => (ConfigurationDomain.Capabilities)17;

        public override string GetID()
            => "Diagnostics";

        /// <summary>
        /// The display name is prefixed with the application's name; for example, an application
        /// named Sample shows as "Sample - Diagnostics".
        /// </summary>
        public override string GetName(IConfigurationRequestContext context)
            => $"{diagnostics.Application.ApplicationContext.Name} - Diagnostics";

        public override IEnumerable<IConfigurationDomainNode> GetSubDomainNodes(
            IConfigurationRequestContext context)
        {
            // Logging.
            yield return LoggingNode;
        }

        public override string GetDashboardContent(IConfigurationRequestContext context)
        {
            // Create a dashboard list for our children.
            var t_Dashboard = new StatusDashboard();
            var t_List = new DashboardList();
            t_Dashboard.Contents.Add(t_List);
            foreach(var t_SubDomain in this.GetSubDomainNodes(context))
            {
                t_List.Items.Add(CreateSubDomainListItem(context, t_SubDomain));
            }
            return t_Dashboard.ToString();
        }

        /// <summary>
        /// Creates a dashboard list item from a sub domain node.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="subDomain">The sub domain node.</param>
        /// <returns>A dashboard list item.</returns>
        protected DashboardListItem CreateSubDomainListItem(
            IConfigurationRequestContext context, IConfigurationDomainNode subDomain)
        {
            var t_Item = new DashboardListItem();
            t_Item.Title = subDomain.GetName(context);
            // For the logging child this gives "Diagnostics." followed by that child's ID, and the
            // select command uses this path to navigate to the child.
            t_Item.TreePath = this.GetID() + "." + subDomain.GetID();
            var t_SubDomainDescription = subDomain.GetDescription(context);
            // A blank or whitespace-only description leaves the item with no inner content.
            if (false == string.IsNullOrWhiteSpace(t_SubDomainDescription))
                t_Item.InnerContent = new DashboardText(t_SubDomainDescription);
            if (subDomain.IsCapable(ConfigurationDomain.Capabilities.GetDashboardContent))
            {
                t_Item.Commands.Add(DashboardHelper.CreateSelectConfigurationNodeCommand(t_Item.TreePath));
            }

            return t_Item;
        }
    }
}
