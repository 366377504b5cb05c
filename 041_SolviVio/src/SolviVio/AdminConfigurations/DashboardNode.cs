using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using static SolviVio.Configuration.Domain.ConfigurationDomain;

namespace SolviVio.AdminConfigurations
{
	/// <summary>
	/// A dashboard node.
	/// </summary>
	public class DashboardNode
		: ConfigurationDomainNode
	{
		/// <summary>
		/// The sub domain nodes of this node.
		/// </summary>
		private List<IConfigurationDomainNode> subNodes;

		/// <summary>
		/// Name of the node. 
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Get the sub domain nodes of this node.
		/// </summary>
		public IReadOnlyList<IConfigurationDomainNode> SubNodes { get { return subNodes.AsReadOnly(); } }

		/// <summary>
		/// Dashboard generator.
		/// </summary>
		public Func<string> DashboardGenerator { get; private set; }

		/// <summary>
		/// Public constructor.
		/// </summary>
		/// <param name="name">The name of the node in the form of {Vendor}.{Solution}.{Configuration}.</param>
		/// <param name="subNodes">Sub-nodes.</param>
		/// <param name="dashboardGenerator">The generator function.</param>
		public DashboardNode
		(
			string name,
			IEnumerable<IConfigurationDomainNode> subNodes = null,
			Func<string> dashboardGenerator = null
		)
		{
			// Check the we don't allow dots.
			if (name.Contains('.'))
				throw new ArgumentException
				(
					"Dot characters are not allowed in Node name to avoid name collisions with subnodes.",
					nameof(name)
				);

			// Store the name.
			this.Name = name;
			// A null generator is allowed and means the node reports no dashboard capability.
			this.DashboardGenerator = dashboardGenerator;

			// If the sub nodes are null then create a new list otherwise
			// use the existing collection.
			if (null == subNodes)
			{
				// A private list is always kept, so SubNodes and Count never meet null.
				this.subNodes = new List<IConfigurationDomainNode>();
				return;
			}
			// The input is copied, so later changes to the caller's collection do not alter this
			// node's children.
			this.subNodes = subNodes.ToList();
		}

		/// <summary>
		/// Get the supported capabilities.
		/// </summary>
		/// <returns>The supported capabilities.</returns>
		public override ConfigurationDomain.Capabilities GetCapabilities()
		{
			// Return the capabilities based on what we have.
			Capabilities result = 0;
			// Capabilities are worked out on each call, so they follow the generator and subnode
			// list as they are now.
			if (null != DashboardGenerator)
				result = result | Capabilities.HasDashboard;

			if (this.subNodes.Count > 0)
				result = result | Capabilities.HasSubDomainNodes;

			return result;
		}

		/// <summary>
		/// Gets the stable ID of the node.
		/// </summary>
		/// <returns>The ID.</returns>

		public override string GetID()
		{
			// Use the name as the ID, removing whitespace to avoid
			// issues in URLs.
			return this.Name.Replace(" ", "");
		}

		/// <summary>
		/// Get localized name of the current domain node.
		/// </summary>
		/// <param name="context">Context for the purposes of scoping the operation.</param>
		/// <returns>The localized node name.</returns>
		public override string GetName(IConfigurationRequestContext context)
		{
			// The name is returned as is, with no localization.
			return this.Name;
		}

		/// <summary>
		/// Returns the dashboard content for this node. Nodes can use these dashboards
		/// to provide summary information, instructions for use or links to resources
		/// such as support documentation.
		/// </summary>
		/// <param name="context">Context for the purposes of scoping the operation.</param>
		/// <returns>The dashboard content.</returns>
		public override string GetDashboardContent(IConfigurationRequestContext context)
		{
			// Ensure we have a dashboard generator.
			this.AssertCapable(Capabilities.HasDashboard);

			// Return the content.
			return this.DashboardGenerator();
		}

		/// <summary>
		/// Returns the subnodes of this node.
		/// </summary>
		/// <param name="context">Context for the purposes of scoping the operation.</param>
		/// <returns>Collection of subnodes</returns>
		public override IEnumerable<IConfigurationDomainNode> GetSubDomainNodes(IConfigurationRequestContext context)
		{
			// Ensure we have children.
			this.AssertCapable(Capabilities.HasSubDomainNodes);

			// Return the sub-nodes.
			return this.SubNodes;
		}
	}
}
