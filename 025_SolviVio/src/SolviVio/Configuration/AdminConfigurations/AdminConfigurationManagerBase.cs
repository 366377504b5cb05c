/*
 * Routes client configuration requests to node objects. A request names a node by a string
 * reference plus a command. ResolveNodeReference turns the reference into a DomainNodeLocation.
 * The command then goes to a built-in handler, or to a custom command looked up on the node unless
 * a plugin takes it over first. Before calling the node, the handlers check its capability flags.
 * CreateDomainDefinition describes a node to the client as a set of source definitions that call
 * back into this same request path. Root nodes are kept in RootNodes: when a namespace is set they
 * are registered with the vault's configuration domain as they are added, and they are
 * unregistered again on Dispose.
 */
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;
using ClientDirective = SolviVio.Configuration.Domain.ClientDirective;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Configuration.AdminConfigurations
{
    /// <summary>
    /// Base class for implementing the backend of a VAF Configuration Domain.
    /// 
    /// Converts the Client/Server API calls between 
    /// the VAF Configuration Domain Server and Client into method calls 
    /// of an implementation of <see cref="IConfigurationDomainNode"/>.
    /// 
    /// Implementations assigned to this manager either directly or through 
    /// implementations of <see cref="IConfigurationDomainNode.GetSubDomainNodes"/>
    /// will be automatically registered to the VAF Configuration Domain (on the Vault)
    /// and notified of client API calls made by the configuring end user.
    /// 
    /// The idea is to inherit your implementations of AdminConfigurationManager from this class and
    /// only override the parts that you need to customize.
    /// 
    /// </summary>
    public abstract class AdminConfigurationManagerBase : IDisposable
    {
        public MFilesAPI.Vault Vault { get; private set; }
        public string RegistrationNamespace { get; private set; }

        /// <summary>
        /// Wraps the live RootNodes list, so roots added later through AddRootNode show through
        /// this view, but callers cannot add or remove entries through it.
        /// </summary>
        public IReadOnlyList<IConfigurationDomainNode> RegisteredRootNodes => RootNodes.AsReadOnly();

        /// <summary>
        /// Computed on every read from RegistrationNamespace via
        /// ConfigurationDomain.BuiltInDomainIds.FromNamespace, so it follows whatever namespace the
        /// constructor stored.
        /// </summary>
        public virtual string RootParentId => ConfigurationDomain.BuiltInDomainIds.FromNamespace(RegistrationNamespace);
        /// <summary>
        /// Protected and settable, so a subclass may replace the list or set it to null; Dispose
        /// checks for null before unregistering.
        /// </summary>
        protected List<IConfigurationDomainNode> RootNodes { get; set; } = new List<IConfigurationDomainNode>();

        /// <summary>
        /// Only the vault is checked; a null or blank registrationNamespace is accepted and makes
        /// AddRootNode and UnRegisterRootNode skip vault registration entirely.
        /// </summary>
        public AdminConfigurationManagerBase(MFilesAPI.Vault vault, string registrationNamespace)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            this.Vault = vault;
            this.RegistrationNamespace = registrationNamespace;
        }

        /// <summary>
        /// Client entry point: the domainPath string is resolved by the subclass's
        /// ResolveNodeReference, and the resulting location is handled by the overload below.
        /// </summary>
        public virtual string ProcessRequest(IConfigurationRequestContext context, string domainPath, string command, params string[] args)
        {
            var resolvedNodeLocation = ResolveNodeReference(context, domainPath);
            return ProcessRequest(context, resolvedNodeLocation, command, args);
        }

        public virtual string ProcessRequest(IConfigurationRequestContext context, DomainNodeLocation nodeLocation, string command, params string[] args)
        {
            // Every result leaves as a string: null becomes an empty string, a string passes
            // through unserialized, and anything else is JSON-serialized. A lazy sequence such as
            // the one GetSubDomains returns is therefore enumerated, and its node calls made, only
            // during serialization.
            object retVal = null;

            // Command names are parsed case-sensitively against BuiltInDomainCommand, and any name
            // that matches no member is treated as a custom command ID. Enum.TryParse also accepts
            // a numeric string; one that matches no member reaches the default branch of
            // ExecuteBuiltInCommand, which throws.
            if (Enum.TryParse(command, out BuiltInDomainCommand builtInCommand))
            {
                retVal = ExecuteBuiltInCommand(context, nodeLocation, builtInCommand, args);
            }
            else
            {
                // Custom command.

                // Give plugins an opportunity to handle a custom command instead.
                var customCommandHandled = GetPlugins(nodeLocation).Any(p => p.BeforeExecuteCustomCommand(this, context, nodeLocation, command, args, out retVal));

                // Any stops at the first plugin that returns true, so later plugins are not
                // consulted and retVal holds that plugin's response. If there are no plugins, or
                // none handles the command, retVal is replaced by the result of
                // ExecuteCustomCommand.
                if (!customCommandHandled)
                {
                    retVal = ExecuteCustomCommand(context, nodeLocation, command, args);
                }
            }

            if (retVal == null)
            {
                return "";
            }
            else if (retVal.GetType() == typeof(string))
            {
                return (string)retVal;
            }
            else
            {
                return JsonConvert.SerializeObject(retVal);
            }
        }

        /// <summary>
        /// Execute a built-in command for a Configuration Domain.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="nodeLocation"></param>
        /// <param name="command"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public virtual object ExecuteBuiltInCommand(IConfigurationRequestContext context, DomainNodeLocation nodeLocation, BuiltInDomainCommand command, params string[] args)
        {
            // Every case but GetDomain goes through a virtual method that asserts the matching
            // capability first, so a node lacking it causes an InvalidProgramException instead of
            // a call into the node.
            switch (command)
            {
                case BuiltInDomainCommand.GetDomain:
                    {
                        // maxDepth 0 returns the node's own definition with its subdomains given
                        // only as a source reference, so the client fetches them with a later
                        // GetSubDomains request.
                        return CreateDomainDefinition(context, nodeLocation, maxDepth: 0);
                    }
                case BuiltInDomainCommand.GetSubDomains:
                    {
                        return GetSubDomains(context, nodeLocation);
                    }
                case BuiltInDomainCommand.GetDashboard:
                    {
                        return GetDashboard(context, nodeLocation);
                    }
                case BuiltInDomainCommand.GetStatus:
                    {
                        return GetStatus(context, nodeLocation);
                    }
                case BuiltInDomainCommand.GetConfiguration:
                    {
                        return GetConfiguration(context, nodeLocation);
                    }
                case BuiltInDomainCommand.SaveConfiguration:
                    {
                        // The serialized configuration must be the first argument; called with no
                        // arguments, this index throws IndexOutOfRangeException.
                        return SaveConfiguration(context, nodeLocation, args[0]);
                    }
                case BuiltInDomainCommand.GetSchema:
                    {
                        var schema = GetSchema(context, nodeLocation);
                        // Plugins run in the order the node returns them and all receive the same
                        // schema object, so each one sees the edits made by earlier ones before
                        // the schema is returned.
                        foreach (var plugin in GetPlugins(nodeLocation))
                        {
                            plugin.AfterGenerateSchema(this, context, nodeLocation, schema);
                        }
                        return schema;
                    }
                case BuiltInDomainCommand.Validate:
                    {
                        return Validate(context, nodeLocation);
                    }
                case BuiltInDomainCommand.GetCommands:
                    {
                        return GetCommands(context, nodeLocation);
                    }
                default:
                    {
                        throw new Exception("Unknown built-in command.");
                    }
            }
        }

        /// <summary>
        /// Execute a custom command for the domain.
        /// </summary>
        /// <param name="nodeLocation"></param>
        /// <param name="commandId"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public virtual ConfigurationDomainCommandResponse ExecuteCustomCommand(IConfigurationRequestContext context, DomainNodeLocation nodeLocation, string commandId, params string[] args)
        {
            var node = nodeLocation.Node;
            node.AssertCapable(ConfigurationDomain.Capabilities.Commands);

            // If several commands share this ID, the first one in the node's order is executed; an
            // ID that matches none throws below.
            var command = node.GetCommands(context).FirstOrDefault(c => c.ID == commandId);

            if (command == null)
                throw new InvalidOperationException($"Unknown command \"{commandId}\" for domain \"{node.GetID()}\".");

            // A fresh ClientOperations bound to this manager, context and location is handed to
            // the command, and what its GetResponse returns after execution becomes the reply;
            // SaveConfiguration follows the same pattern.
            var clientOps = new ClientOperations(this, context, nodeLocation);
            command.Execute(context, clientOps);
            return clientOps.GetResponse();
        }

        /// <summary>
        /// Because this is an iterator, nothing in the body runs until the result is enumerated,
        /// not even the capability assertion. Each subnode gets a location derived from its
        /// parent's and is defined with the same maxDepth, so depth is reduced in
        /// CreateDomainDefinition, not here.
        /// </summary>
        public virtual IEnumerable<ConfigurationDomain> GetSubDomains(IConfigurationRequestContext context, DomainNodeLocation nodeLocation, int maxDepth = 0)
        {
            var node = nodeLocation.Node;
            node.AssertCapable(ConfigurationDomain.Capabilities.SubDomains);

            foreach (var subNode in node.GetSubDomainNodes(context))
            {
                var subNodeLocation = nodeLocation.CreateSubNodeLocation(subNode);
                yield return CreateDomainDefinition(context, subNodeLocation, maxDepth);
            }
        }

        public virtual string GetDashboard(IConfigurationRequestContext context, DomainNodeLocation nodeLocation)
        {
            var node = nodeLocation.Node;
            node.AssertCapable(ConfigurationDomain.Capabilities.StatusDashboard);

            return node.GetDashboardContent(context);
        }

        public virtual string GetConfiguration(IConfigurationRequestContext context, DomainNodeLocation nodeLocation)
        {
            var node = nodeLocation.Node;
            node.AssertCapable(ConfigurationDomain.Capabilities.Configuration);

            return node.GetConfiguration(context);
        }

        public virtual ConfigurationDomainCommandResponse SaveConfiguration(IConfigurationRequestContext context, DomainNodeLocation nodeLocation, string configuration)
        {
            var node = nodeLocation.Node;
            node.AssertCapable(ConfigurationDomain.Capabilities.Configuration);

            var clientOps = new ClientOperations(this, context, nodeLocation);
            // The node receives the same clientOps instance, so anything it records there is
            // included in GetResponse below.
            node.SaveConfiguration(context, configuration, clientOps);

            return clientOps.GetResponse();
        }

        public virtual JsonEditor.Schema GetSchema(IConfigurationRequestContext context, DomainNodeLocation nodeLocation)
        {
            var node = nodeLocation.Node;
            node.AssertCapable(ConfigurationDomain.Capabilities.Schema);

            return node.GetConfigurationSchema(context);
        }

        public virtual IEnumerable<ValidationFinding> Validate(IConfigurationRequestContext context, DomainNodeLocation nodeLocation)
        {
            var node = nodeLocation.Node;
            node.AssertCapable(ConfigurationDomain.Capabilities.Validation);

            // Passing null asks the node, per ConfigurationDomainNode.Validate, to check its
            // stored configuration instead of a candidate one.
            return node.Validate(context, null);
        }

        public virtual DomainStatusSummary GetStatus(IConfigurationRequestContext context, DomainNodeLocation nodeLocation)
        {
            var node = nodeLocation.Node;
            node.AssertCapable(ConfigurationDomain.Capabilities.StatusSummary);

            return node.GetStatusSummary(context);
        }

        public virtual IEnumerable<IConfigurationDomainCommand> GetCommands(IConfigurationRequestContext context, DomainNodeLocation nodeLocation)
        {
            var node = nodeLocation.Node;
            node.AssertCapable(ConfigurationDomain.Capabilities.Commands);

            // Select is lazy: each CustomDomainCommand becomes a client definition only when the
            // sequence is enumerated, for example by ToList in CreateDomainDefinition or by JSON
            // serialization in ProcessRequest.
            return node.GetCommands(context).Select(c => CreateCommandDefinition(nodeLocation, c));
        }

        /// <summary>
        /// Create a definition for a Configuration Domain.
        /// </summary>
        /// <param name="nodeLocation"></param>
        /// <param name="maxDepth">
        /// Maximum subdomain depth to include.
        /// 
        /// 0 = return source for subdomains, 
        /// 1 = return subdomains of subdomains as domain definitions, 
        /// 2 = etc.
        /// </param>
        /// <returns></returns>
        public virtual ConfigurationDomain CreateDomainDefinition(IConfigurationRequestContext context, DomainNodeLocation nodeLocation, int maxDepth = 0)
        {
            // Unlike the other handlers this asserts no capability; it reads the flags and fills
            // in only the sections the node supports, leaving the others unset.
            var node = nodeLocation.Node;

            // The ID comes from the subclass's GetNodeReference, so it is the string
            // ResolveNodeReference must later accept for requests about this node.
            var retVal = new ConfigurationDomain
            {
                ID = GetNodeReference(nodeLocation),
                DisplayName = node.GetName(context),
                Description = node.GetDescription(context),
                SortPriority = node.GetSortPriority(context),
                Initializers = new List<IClientDirective>()
            };

            if (node.IsCapable(ConfigurationDomain.Capabilities.SubDomains))
            {
                retVal.SubDomains = new ConfigurationDomainsOrSource();
                // Example: when GetDomain is called on a root, it passes 0, so only a
                // GetSubDomains source is set. If a caller passes 2, the children are defined with
                // depth 1 and the grandchildren with depth 0. Both then appear inline, and the
                // great-grandchildren are left as source references.
                if (maxDepth == 0)
                {
                    retVal.SubDomains.Source = CreateSourceDefinition(nodeLocation, BuiltInDomainCommand.GetSubDomains);
                }
                else
                {
                    // ToList runs the lazy GetSubDomains at once, so the subdomain capability
                    // check and every child's node calls happen while this definition is being
                    // built.
                    retVal.SubDomains.Value = GetSubDomains(context, nodeLocation, maxDepth - 1).Select(d => new ConfigurationDomainOrSource { Value = d }).ToList();
                }
            }

            if (node.IsCapable(ConfigurationDomain.Capabilities.StatusDashboard))
            {
                retVal.StatusDashboard = CreateSourceDefinition(nodeLocation, BuiltInDomainCommand.GetDashboard);
            }

            if (node.IsCapable(ConfigurationDomain.Capabilities.Configuration))
            {
                retVal.Configuration = CreateReadWriteConfigurationSourceDefinition(nodeLocation);
            }

            if (node.IsCapable(ConfigurationDomain.Capabilities.Schema))
            {
                retVal.Schema = CreateSourceDefinition(nodeLocation, BuiltInDomainCommand.GetSchema);
            }

            if (node.IsCapable(ConfigurationDomain.Capabilities.Validation))
            {
                // This is the only source created here with an argument name, "text".
                retVal.Validation = CreateSourceDefinition(nodeLocation, BuiltInDomainCommand.Validate, "text");
            }

            if (node.IsCapable(ConfigurationDomain.Capabilities.StatusSummary))
            {
                retVal.StatusSummary = CreateSourceDefinition(nodeLocation, BuiltInDomainCommand.GetStatus);

                // The status summary is both exposed as a source and computed now as an
                // initializer, so building a definition already calls the node's GetStatusSummary.
                retVal.Initializers.Add(
                    new ClientDirective.UpdateStatusSummary
                    {
                        StatusSummary = GetStatus(context, nodeLocation),
                    });
            }

            if (node.IsCapable(ConfigurationDomain.Capabilities.Commands))
            {
                retVal.Commands = CreateSourceDefinition(nodeLocation, BuiltInDomainCommand.GetCommands); 
                // Commands are likewise materialized into an initializer at once; each carries the
                // method source produced by CreateCommandMethodSource.
                retVal.Initializers.Add(
                    new ClientDirective.UpdateCommands
                    {
                        Commands = GetCommands(context, nodeLocation).ToList(),
                    });
            }

            return retVal;
        }

        public virtual ConfigurationDomainCommand CreateCommandDefinition(DomainNodeLocation nodeLocation, CustomDomainCommand cmd)
        {
            // Copies the command's display fields. cmd.ID keys both the method source built below
            // and the lookup in ExecuteCustomCommand, so a client call made through this
            // definition finds the same command.
            return new ConfigurationDomainCommand
            {
                ID = cmd.ID,
                DisplayName = cmd.DisplayName,
                HelpText = cmd.HelpText,
                Locations = cmd.Locations,
                Blocking = cmd.Blocking,
                ConfirmMessage = cmd.ConfirmMessage,
                ChangesPendingConfirmMessage = cmd.ChangesPendingConfirmMessage,

                ExtensionMethod = CreateCommandMethodSource(nodeLocation, cmd.ID),
            };
        }

        public void AddRootNode(IConfigurationDomainNode node)
        {
            // Duplicates are judged by GetID, not by reference, so a second node whose ID is
            // already present is rejected with ArgumentException.
            if (RootNodes.Any(n => n.GetID() == node.GetID()))
                throw new ArgumentException("Node with the same id already exists: " + node.GetID());

            // A root location is built with null as its second argument; UnRegisterRootNode builds
            // it the same way, so GetNodeReference yields the same ID that was registered.
            var nodeLocation = new DomainNodeLocation(node, null);
            var domainSourceDefinition = CreateSourceDefinition(nodeLocation, BuiltInDomainCommand.GetDomain);

            // Register to VAF Configuration Domain if registration namespace configured.
            if (!string.IsNullOrWhiteSpace(RegistrationNamespace))
            {
                // Registration happens before the node is added, so if RegisterDomain throws, the
                // node does not enter RootNodes.
                ConfigurationDomain.RegisterDomain(this.Vault, RegistrationNamespace, GetNodeReference(nodeLocation), domainSourceDefinition);
            }

            RootNodes.Add(node);
        }

        /// <summary>
        /// Only unregisters from the vault and does nothing when the namespace is blank; the node
        /// stays in RootNodes, which Dispose clears after unregistering each root.
        /// </summary>
        public void UnRegisterRootNode(IConfigurationDomainNode node)
        {
            if (!string.IsNullOrWhiteSpace(RegistrationNamespace))
            {
                var virtualDomainId = GetNodeReference(new DomainNodeLocation(node, null));

                // Unregister from VAF Configuration Domain.
                ConfigurationDomain.UnregisterDomain(this.Vault, RegistrationNamespace, virtualDomainId);
            }
        }

        #region Disposal
        /// <summary>
        /// Makes Dispose idempotent, so roots are unregistered at most once.
        /// </summary>
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // With disposing false, or with RootNodes set to null, nothing is unregistered and
                // only the flag below is set.
                if (disposing && RootNodes != null)
                {
                    // Unregister roots from VAF Configuration Domain and clear list.
                    RootNodes.ForEach(node => UnRegisterRootNode(node));
                    // After this, RegisteredRootNodes is empty as well, since it wraps the same
                    // list.
                    RootNodes.Clear();
                }

                // Note disposing has been done.
                disposed = true;
            }
        }
        #endregion

        protected IEnumerable<IAdminConfigurationPlugin> GetPlugins(DomainNodeLocation nodeLocation)
        {
            // A node that does not implement IUsesAdminConfigurationPlugins gets an empty array,
            // which turns the plugin hooks in ProcessRequest and the GetSchema case into no-ops.
            return nodeLocation.Node is IUsesAdminConfigurationPlugins usesPlugins
                ? usesPlugins.GetAdminConfigurationPlugins()
                : new IAdminConfigurationPlugin[0];
        }

        /// <summary>
        /// Abstract methods to be customized by implementing classes to specify specific methods to call on ConfigurationDomainNode.
        /// </summary>
        #region Abstract methods, must be implemented

        /// <summary>
        /// Get node reference from <see cref="DomainNodeLocation"/>.
        /// </summary>
        /// <param name="nodeLocation"></param>
        /// <returns></returns>
        public abstract string GetNodeReference(DomainNodeLocation nodeLocation);

        /// <summary>
        /// Resolve node reference from string, evaluating possible subdomains.
        /// </summary>
        /// <param name="reference"></param>
        /// <returns></returns>
        public abstract DomainNodeLocation ResolveNodeReference(IConfigurationRequestContext context, string reference);

        /// <summary>
        /// Create a method or action source definition that calls this server with parameters to specify a configuration domain and command.
        /// </summary>
        /// <param name="nodeLocation"></param>
        /// <param name="builtInCommand"></param>
        /// <param name="argNames"></param>
        /// <returns></returns>
        public abstract SourceDefinition CreateSourceDefinition(DomainNodeLocation nodeLocation, BuiltInDomainCommand builtInCommand, params string[] argNames);

        /// <summary>
        /// Create a method or action source definition that reads and writes configuration in domain.
        /// </summary>
        /// <param name="nodeLocation"></param>
        /// <returns></returns>
        public abstract SourceDefinition CreateReadWriteConfigurationSourceDefinition(DomainNodeLocation nodeLocation);

        /// <summary>
        /// Create a method source definition that executes a custom command in domain.
        /// </summary>
        /// <param name="nodeLocation"></param>
        /// <returns></returns>
        public abstract MethodSourceDefinition CreateCommandMethodSource(DomainNodeLocation nodeLocation, string commandId);

        #endregion
    }
} 
