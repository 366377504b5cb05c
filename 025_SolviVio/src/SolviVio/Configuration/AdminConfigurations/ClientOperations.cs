/*
 * Collects client directives for a custom command or a save, then wraps them in a command
 * response. The caller builds it with a manager, a request context and a default node location,
 * calls directive methods, and finally calls GetResponse. Each method appends one directive to the
 * shared Directives list, in call order; ReloadDomain appends two. A method that takes an optional
 * location falls back to the default location. Methods that need commands, status, dashboard
 * content or domain definitions ask the manager when they run, so each directive holds the values
 * from that moment.
 */
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;
using ClientDirective = SolviVio.Configuration.Domain.ClientDirective;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Configuration.AdminConfigurations
{
    /// <summary>
    /// Helper class to manage and add valid items to <see cref="ClientDirective.BaseClientDirective.Method"/> client directives
    /// returned by <see cref="AdminConfigurationManagerBase.ExecuteCustomCommand"/>.
    /// 
    /// An instance of this helper class is passed to <see cref="CustomDomainCommand.Execute"/> which can then be used to do common tasks.
    /// </summary>
    public class ClientOperations
    {
        /// <summary>
        /// Manager supplies node references, domain definitions, commands, status and dashboards,
        /// and Context is passed to each of those queries.
        /// </summary>
        public AdminConfigurationManagerBase Manager { get; private set; }
        public IConfigurationRequestContext Context { get; private set; }
        public DomainNodeLocation DefaultNodeLocation { get; private set; }
        /// <summary>
        /// The response holds this same list, so directives added after GetResponse still appear in
        /// it.
        /// </summary>
        public List<IClientDirective> Directives { get; private set; } = new List<IClientDirective>();

        /// <summary>
        /// All three arguments are required, so the methods below can dereference Manager, Context
        /// and DefaultNodeLocation without checking for null.
        /// </summary>
        public ClientOperations(AdminConfigurationManagerBase manager, IConfigurationRequestContext context, DomainNodeLocation nodeLocation)
        {
            if (manager == null)
                throw new ArgumentNullException(nameof(manager));

            if (context == null)
                throw new ArgumentNullException(nameof(context));

            if (nodeLocation == null)
                throw new ArgumentNullException(nameof(nodeLocation));

            this.Manager = manager;
            this.Context = context;
            this.DefaultNodeLocation = nodeLocation;
        }

        /// <summary>
        /// Directives is never cleared, so calling GetResponse twice yields two responses that
        /// share one list.
        /// </summary>
        public ConfigurationDomainCommandResponse GetResponse()
        {
            return new ConfigurationDomainCommandResponse
            {
                Directives = this.Directives,
            };
        }

        public void ShowMessage(string message)
        {
            Directives.Add(
                new ClientDirective.ShowMessage
                {
                    Message = message,
                });
        }

        public void RefreshDashboard(DomainNodeLocation nodeLocation = null)
        {
            Directives.Add(
                new ClientDirective.RefreshDashboard
                {
                    DomainId = GetNodeReference(nodeLocation ?? this.DefaultNodeLocation),
                });
        }

        /// <summary>
        /// The XML string then follows the same null, target and mode rules as the string overload.
        /// </summary>
        public void UpdateDashboard(IDashboardContent content, string targetElementId = null, ClientDirective.DashboardUpdateMode updateMode = ClientDirective.DashboardUpdateMode.Outer)
        {
             // Serializes the content to XML and forwards it to the string overload.
             UpdateDashboard(
                 DashboardHelper.ToXmlString(content, false),
                 targetElementId,
                 updateMode);
        }

        /// <summary>
        /// A null content fetches the dashboard of DefaultNodeLocation from the manager, whatever
        /// location the caller has in mind. An id such as "summary" becomes the target "#summary",
        /// while a null, empty or whitespace-only id gives a null target.
        /// </summary>
        public void UpdateDashboard(string content = null, string targetElementId = null, ClientDirective.DashboardUpdateMode updateMode = ClientDirective.DashboardUpdateMode.Outer)
        {
            Directives.Add(
                new ClientDirective.UpdateDashboardContent
                {
                    Content = content ?? Manager.GetDashboard(Context, this.DefaultNodeLocation),
                    Target = string.IsNullOrWhiteSpace(targetElementId) ? null : $"#{targetElementId}",
                    Mode = updateMode,
                });
        }

        /// <summary>
        /// The configuration string is placed in the directive unchanged; only the location is
        /// resolved.
        /// </summary>
        public void LoadConfiguration(string configuration, DomainNodeLocation nodeLocation = null)
        {
            Directives.Add(
                new ClientDirective.LoadConfiguration
                {
                    DomainId = GetNodeReference(nodeLocation ?? this.DefaultNodeLocation),
                    Configuration = configuration,
                });
        }

        /// <summary>
        /// The parent is resolved first, so the sub-node location and ParentDomainId both come from
        /// the same parent.
        /// </summary>
        public void AddSubNode(IConfigurationDomainNode subNode, DomainNodeLocation parentLocation = null)
        {
            parentLocation = parentLocation ?? this.DefaultNodeLocation;

            var subNodeLocation = parentLocation.CreateSubNodeLocation(subNode);
            // Children of the new node are sent as sources, not expanded.
            var domainDefinition = Manager.CreateDomainDefinition(Context, subNodeLocation, maxDepth: 0);

            Directives.Add(
                new ClientDirective.AddDomain
                {
                    ParentDomainId = GetNodeReference(parentLocation),
                    Domain = domainDefinition,
                });
        }

        /// <summary>
        /// Only the node reference is sent, so the node itself is not read here.
        /// </summary>
        public void RemoveNode(DomainNodeLocation nodeLocation = null)
        {
            Directives.Add(
                new ClientDirective.RemoveDomain
                {
                    DomainId = GetNodeReference(nodeLocation ?? this.DefaultNodeLocation),
                });
        }

        /// <summary>
        /// This directive carries no domain id, unlike the other node-level directives.
        /// </summary>
        public void RefreshMetadataCache()
        {
            Directives.Add(
               new ClientDirective.RefreshMetadataCache());
        }

        public void RevalidateDomain(DomainNodeLocation nodeLocation = null)
        {
            Directives.Add(
               new ClientDirective.RevalidateDomain
               {
                   DomainId = GetNodeReference(nodeLocation ?? this.DefaultNodeLocation),
               });
        }

        /// <summary>
        /// A null authenticationOptions makes the List constructor throw ArgumentNullException
        /// before anything is added.
        /// </summary>
        public void AuthenticateUser(IEnumerable<AuthenticationRequest> authenticationOptions)
        {
            // Copied into a new list, so later changes to the caller's sequence do not affect it.
            Directives.Add(
               new ClientDirective.AuthenticateUser
               {
                   AuthenticationOptions = new List<AuthenticationRequest>(authenticationOptions),
               });
        }

        /// <summary>
        /// The null location is resolved once here, so RemoveNode and the add that follows both
        /// target the same node.
        /// </summary>
        public void ReloadDomain(DomainNodeLocation nodeLocation = null)
        {
            nodeLocation = nodeLocation ?? this.DefaultNodeLocation;

            // The reload is a remove followed by an add, so the client rebuilds the domain from a
            // fresh definition.
            RemoveNode(nodeLocation);

            // A root has no parent location, so it is added under the manager's RootParentId
            // instead.
            if (nodeLocation.IsRoot)
            {
                Directives.Add(
                    new ClientDirective.AddDomain
                    {
                        ParentDomainId = Manager.RootParentId,
                        Domain = Manager.CreateDomainDefinition(Context, nodeLocation, maxDepth: 0),
                    });
            }
            else
            {
                // Passing the node and its parent lets AddSubNode rebuild the location through
                // CreateSubNodeLocation and add it under that parent's reference.
                AddSubNode(nodeLocation.Node, nodeLocation.Parent);
            }
        }

        /// <summary>
        /// The commands are copied into a new list, so a lazily produced sequence is enumerated
        /// once, now, and later changes to it are not seen.
        /// </summary>
        public void UpdateCommands(DomainNodeLocation nodeLocation = null)
        {
            var commands = Manager.GetCommands(Context, nodeLocation ?? this.DefaultNodeLocation);

            Directives.Add(
                new ClientDirective.UpdateCommands
                {
                    DomainId = GetNodeReference(nodeLocation),
                    Commands = new List<IConfigurationDomainCommand>(commands),
                });
        }

        /// <summary>
        /// The status is read from the manager when this method runs, not when the response is
        /// sent.
        /// </summary>
        public void UpdateStatus(DomainNodeLocation nodeLocation = null)
        {
            nodeLocation = nodeLocation ?? this.DefaultNodeLocation;

            Directives.Add(
                new ClientDirective.UpdateStatusSummary
                {
                    DomainId = GetNodeReference(nodeLocation),
                    StatusSummary = Manager.GetStatus(Context, nodeLocation),
                });
        }

        /// <summary>
        /// Name, description and sort priority are always read from the node, and the base node
        /// returns null, null and 0 for them unless they are overridden.
        /// </summary>
        public void UpdateDomain(DomainNodeLocation nodeLocation = null)
        {
            nodeLocation = nodeLocation ?? this.DefaultNodeLocation;

            var node = nodeLocation.Node;

            var directive = new ClientDirective.UpdateDomain
            {
                DomainId = GetNodeReference(nodeLocation),
                DisplayName = node.GetName(Context),
                Description = node.GetDescription(Context),
                SortPriority = node.GetSortPriority(Context),
            };

            // Commands are requested only when the node advertises the capability, because the
            // base node's GetCommands throws NotImplementedException. Without the flag, Commands
            // stays at the directive's default.
            if (node.IsCapable(ConfigurationDomain.Capabilities.Commands))
            {
                directive.Commands = Manager.GetCommands(Context, nodeLocation ?? this.DefaultNodeLocation).ToList();
            }
            // The same guard applies to status. For example, a node that has the Commands flag but
            // not StatusSummary gets commands but no StatusSummary.
            if (node.IsCapable(ConfigurationDomain.Capabilities.StatusSummary))
            {
                directive.StatusSummary = Manager.GetStatus(Context, nodeLocation);
            }

            // Everything is gathered into a single directive, unlike UpdateCommands and
            // UpdateStatus, which each add their own.
            Directives.Add(directive);
        }

        /// <summary>
        /// Every public method that takes an optional location resolves null to DefaultNodeLocation
        /// here.
        /// </summary>
        private string GetNodeReference(DomainNodeLocation nodeLocation = null) =>
            Manager.GetNodeReference(nodeLocation ?? this.DefaultNodeLocation);
    }
}
