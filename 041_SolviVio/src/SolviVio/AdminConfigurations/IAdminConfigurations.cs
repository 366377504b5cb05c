using SolviVio.AdminConfigurations;
using SolviVio.Configuration.AdminConfigurations;
using System;

namespace SolviVio.AdminConfigurations
{
	/// <summary>
	/// This is the capability given to applications through InitializeAdminConfigurations;
	/// AdminConfigurationManager implements it.
	/// </summary>
	public interface IAdminConfigurations
	{
		/// <summary>
		/// Adds a node that does not have children which will store the configuration in a key-value "In Vault" type of constant.
		/// </summary>
		/// <typeparam name="T">The default type for the value</typeparam>
		/// <param name="nodeName">The name of the node (in the form of Vendor.Solution.Configuration.)</param>
		/// <param name="dashboardGenerator">The dashboard generator function (optional).</param>
		/// <returns>The added node.</returns>
		ConfigurationNode<T> AddSimpleConfigurationNode<T>(string nodeName, Func<string> dashboardGenerator = null)
			where T : class, new();

		/// <summary>
		/// Adds a simple dashboard node that is not configurable.
		/// </summary>
		/// <param name="nodeName">The node name.</param>
		/// <param name="dashboardGenerator">The dashboard generator.</param>
		/// <returns>The added node.</returns>
		DashboardNode AddSimpleDashboardNode
		(
			string nodeName,
			Func<string> dashboardGenerator
		);

		/// <summary>
		/// Nodes added here become top-level entries. Node names must not contain dots.
		/// </summary>
		void AddRootNode(IConfigurationDomainNode node);
	}
}
