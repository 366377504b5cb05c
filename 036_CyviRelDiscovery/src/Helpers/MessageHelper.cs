using CyviRel.Discovery.BatchProcessor;
using CyviRel.Discovery.BatchProcessor.Components;

namespace CyviRel.Discovery.Helpers
{
	/// <summary>
	/// Helper to manage Strings and OverrideMessages
	/// </summary>
	public static class MessageHelper
	{
		/// <summary>
		/// Builds the evaluation completed message.
		/// </summary>
		/// <param name="instanceModel">Instance model.</param>
		/// <returns>The evaluation completed message.</returns>
		public static string BuildEvaluationCompletedMessage( DiscoveryInstanceModel instanceModel )
		{
			// Check for nulls
			if( instanceModel.ConfigCanBeNull == null ) return "";
			// Simplify the logging
			var config = (TargetConfiguration)instanceModel.ConfigCanBeNull.TargetConfiguration;


			// Example: Count 5, Managed 3, Unmanaged 2 gives "In total, 5 (3 - managed, 2 -
			// unmanaged)  items in the".
			var message = "Content evaluation completed. In total, " +
				$"{instanceModel.State.EvaluationState.Count} " +
				$"({instanceModel.State.EvaluationState.ManagedCount} - managed," +
				$" {instanceModel.State.EvaluationState.UnmanagedCount} - unmanaged) ";

			if( instanceModel.State.EvaluationState.Count == 1 ) message += " item in the";
			else message += " items in the";

			// Count include statements as repositories.
			int repositories = config.VaultIndexingConfiguration.Enabled == true ? 1 : 0;
			foreach( var externalRepos in config.ExternalRepositoryIndexingConfigurations )
			{
				repositories += externalRepos.Enabled == true ? 1 : 0;
			}

			if( repositories > 1 ) message += " repositories";
			else message += " repository";

			if( instanceModel.State.EvaluationState.Count == 1 ) message += " matches the filter.";
			else message += " match the filter.";


			return message;
		}

		/// <summary>
		/// Builds the discovery completed message.
		/// </summary>
		/// <returns>The discovery completed message.</returns>
		/// <param name="instanceModel">Instance model.</param>
		public static string BuildDiscoveryCompletedMessage( DiscoveryInstanceModel instanceModel )
		{
			// Check for nulls
			if( instanceModel.ConfigCanBeNull == null ) return "";
			// The cast can yield null, and config is used below without a check.
			var config = instanceModel.ConfigCanBeNull.TargetConfiguration as TargetConfiguration;

			var message = "Content discovery completed. In total, " +
				$"{instanceModel.State.ScenarioState.Count} " +
				$"({instanceModel.State.ScenarioState.ManagedCount} - managed," +
				$" {instanceModel.State.ScenarioState.UnmanagedCount} - unmanaged) ";

			if( instanceModel.State.ScenarioState.Count == 1 ) message += " item in the ";
			else message += " items in the ";

			// Vault
			if( config.VaultIndexingConfiguration.Enabled ) message += "vault";

			// Unlike the evaluation message, the vault is not counted here; it is named
			// separately.
			int repositories = 0;
			foreach( var externalRepos in config.ExternalRepositoryIndexingConfigurations )
			{
				repositories += externalRepos.Enabled == true ? 1 : 0;
			}

			// External Repository
			if( repositories > 0 ) message += $" and {repositories} repositories";

			message += " have been processed.";

			return message;
		}
	}
}
