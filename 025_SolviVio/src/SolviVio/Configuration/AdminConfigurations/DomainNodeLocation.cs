/*
 * Wraps a domain node together with the location of its parent, which forms a chain from a node up
 * to a root. The configuration manager walks this chain to build dotted node references.
 */
using System;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.JsonEditor;
using MFilesAPI;
using Newtonsoft.Json;

namespace SolviVio.Configuration.AdminConfigurations
{
    public class DomainNodeLocation
    {
        public IConfigurationDomainNode Node { get; private set; }
        public DomainNodeLocation Parent { get; private set; }

        public bool IsRoot => Parent == null;

        public DomainNodeLocation CreateSubNodeLocation(IConfigurationDomainNode subNode)
        {
            return new DomainNodeLocation(subNode, this);
        }

        public DomainNodeLocation(IConfigurationDomainNode node, DomainNodeLocation parent = null)
        {
            // A location without a node is refused. A null parent marks the location as a root,
            // which IsRoot reports.
            if (node == null)
                throw new ArgumentNullException(nameof(node));

            Node = node;
            Parent = parent;
        }
    }
}
