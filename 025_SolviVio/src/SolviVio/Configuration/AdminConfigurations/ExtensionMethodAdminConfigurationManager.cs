/*
 * Maps configuration domain nodes to dotted string references and back, and builds the vault
 * extension method calls that run node commands. GetNodeReference climbs a location's parent chain
 * up to the root. ResolveNodeReference splits a reference on dots and descends from the registered
 * root nodes, loading sub-nodes one level at a time. Each call built here targets ExtensionMethod,
 * with the node reference and the command name as its first two parameters and any named arguments
 * mapped after them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.JsonEditor;
using MFilesAPI;
using SolviVio.Configuration.Domain;

namespace SolviVio.Configuration.AdminConfigurations
{
    public abstract class ExtensionMethodAdminConfigurationManager : AdminConfigurationManagerBase
    {
        public string ExtensionMethod { get; private set; }
        public string RootNamespace { get; private set; }

        public ExtensionMethodAdminConfigurationManager(
            Vault vault, 
            string registrationNamespace, 
            string rootNamespace, 
            string extensionMethod) :
            base(vault, registrationNamespace)
        {
            // RootNamespace may be empty, but every built call needs a method name.
            if (string.IsNullOrWhiteSpace(extensionMethod))
                throw new ArgumentNullException(nameof(extensionMethod));

            ExtensionMethod = extensionMethod;
            RootNamespace = rootNamespace;
        }

        /// <summary>
        /// Builds the reference from the node's own ID outward. For node c under b under root a,
        /// the loop gives "a.b.c"; with RootNamespace "ns" the result is "ns.a.b.c".
        /// </summary>
        public override string GetNodeReference(DomainNodeLocation nodeLocation)
        {
            var reference = nodeLocation.Node.GetID();
            var parent = nodeLocation.Parent;
            while (parent != null)
            {
                reference = $"{parent.Node.GetID()}.{reference}";
                parent = parent.Parent;
            }

            if(!string.IsNullOrEmpty(RootNamespace))
                reference = $"{RootNamespace}.{reference}";

            return reference;
        }

        public override DomainNodeLocation ResolveNodeReference(IConfigurationRequestContext context, string reference)
        {
            string nsRefStr;
            if (string.IsNullOrEmpty(RootNamespace))
                nsRefStr = reference;
            else
            {
                // With RootNamespace "ns", the reference "ns.a.b" becomes "a.b" after skipping the
                // prefix and one more character, the dot.
                if (!reference.StartsWith(RootNamespace))
                    throw new DomainNodeNotFoundException(reference);

                nsRefStr = reference.Substring(RootNamespace.Length + 1);
            }

            // The recursion consumes one ID segment per level as it descends.
            var nsRef = new Queue<string>(nsRefStr.Split('.'));
            var rootLocations = RegisteredRootNodes.Select(n => new DomainNodeLocation(n));
            var nodeLocation = ResolveNodeRecurse(context, rootLocations, nsRef);
            if (nodeLocation == null)
                throw new DomainNodeNotFoundException(reference);

            return nodeLocation;
        }

        /// <summary>
        /// Compares the next ID with each sibling location. On a match it returns that location if
        /// the path is used up, or else descends into the node's sub-nodes. If nothing matches it
        /// returns null, which the caller turns into DomainNodeNotFoundException.
        /// </summary>
        private DomainNodeLocation ResolveNodeRecurse(IConfigurationRequestContext context, IEnumerable<DomainNodeLocation> nodeLocations, Queue<string> idPath)
        {
            var id = idPath.Dequeue();
            foreach (var nodeLoc in nodeLocations)
            {
                if (nodeLoc.Node.GetID() == id)
                {
                    if (idPath.Count == 0)
                        return nodeLoc;

                    // A node without the SubDomains capability ends the search with null, even
                    // though more segments remain.
                    if (!nodeLoc.Node.IsCapable(ConfigurationDomain.Capabilities.SubDomains))
                        return null;

                    // Each sub-node location is chained to this one, so the resolved location
                    // carries its full parent path.
                    var subNodeLocations = nodeLoc.Node.GetSubDomainNodes(context).Select(n => nodeLoc.CreateSubNodeLocation(n));
                    return ResolveNodeRecurse(context, subNodeLocations, idPath);
                }
            }
            return null;
        }

        public override SourceDefinition CreateSourceDefinition(DomainNodeLocation nodeLocation, BuiltInDomainCommand command, params string[] argNames)
        {
            return new SourceDefinition(CreateSource(nodeLocation, command, argNames));
        }


        public override SourceDefinition CreateReadWriteConfigurationSourceDefinition(DomainNodeLocation nodeLocation)
        {
            // Reads through GetConfiguration and writes through SaveConfiguration, with the edited
            // text mapped as the argument "text".
            var sourceDef = CreateSourceDefinition(nodeLocation, BuiltInDomainCommand.GetConfiguration);
            (sourceDef.Source as VaultExtensionMethodSource).Write = 
                CreateVaultExtensionMethodCall(nodeLocation, BuiltInDomainCommand.SaveConfiguration, 
                    new string[] { "text"});
            
            return sourceDef;            
        }

        public override MethodSourceDefinition CreateCommandMethodSource(DomainNodeLocation nodeLocation, string commandID)
        {
            return new MethodSourceDefinition(CreateSource(nodeLocation, commandID));
        }

        protected virtual VaultExtensionMethodCall CreateVaultExtensionMethodCall(DomainNodeLocation nodeLocation, BuiltInDomainCommand command, params string[] argNames)
        {
            // For example, BuiltInDomainCommand.GetSchema becomes the string "GetSchema".
            var commandStr = Enum.GetName(typeof(BuiltInDomainCommand), command);

            return CreateVaultExtensionMethodCall(nodeLocation, commandStr, argNames);
        }

        protected virtual VaultExtensionMethodCall CreateVaultExtensionMethodCall(DomainNodeLocation nodeLocation, string command, params string[] argNames)
        {
            var paramMap = new Dictionary<string, int>();
            // Numbering starts at 2 because positions 0 and 1 hold the node reference and the
            // command. For argNames {"text"} the map is text → 2.
            for (var i = 0; i < argNames.Length; i++)
                paramMap[argNames[i]] = i + 2;            

            return new VaultExtensionMethodCall()
            {
                Method = this.ExtensionMethod,
                Params = new object[]
                {
                    this.GetNodeReference(nodeLocation),
                    command
                },
                Map = paramMap
            };
        }

        protected virtual VaultExtensionMethodSource CreateSource(DomainNodeLocation nodeLocation, BuiltInDomainCommand command, params string[] argNames)
        {
            var commandStr = Enum.GetName(typeof(BuiltInDomainCommand), command);
            return CreateSource(nodeLocation, commandStr, argNames);
        }

        protected virtual VaultExtensionMethodSource CreateSource(DomainNodeLocation nodeLocation, string command, params string[] argNames)
        {
            return new VaultExtensionMethodSource()
            {
                Read = CreateVaultExtensionMethodCall(nodeLocation, command, argNames)
            };
        }

        public void UnRegisterRootNode(string nodeName)
        {
            // Matches a root node by ID or by its name fetched with a null context. First throws
            // InvalidOperationException when no root node matches.
            var rootNode = this.RootNodes.First((n) => n.GetID() == nodeName || n.GetName(null) == nodeName);
            base.UnRegisterRootNode(rootNode);
        }
    }

}
