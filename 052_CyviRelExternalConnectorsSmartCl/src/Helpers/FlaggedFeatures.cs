/*
 * Holds a fixed set of feature-flag names with their on or off state, read once from the vault or
 * passed in directly, and answers lookups by name.
 */
using CyviRel.AIVaultAppFramework.Attributes;
using MFilesAPI;
using System.Linq;

namespace CyviRel.ExternalConnectors.SmartClassifier.Helpers
{
	public class FlaggedFeatures
	{
		public static string SmartClassifiergRPC { get; } = "V37821_Smart_Classifier_gRPC";

		(string, bool)[] FeatureFlags { get; }
		public FlaggedFeatures(Vault vault)
		{
			FeatureFlags = new[]
			{
				(SmartClassifiergRPC, FlaggedFeatureAttribute.IsFeatureEnabled(vault, SmartClassifiergRPC))
			};
		}

		/// <summary>
		/// Uses the given pairs as they are, with no vault lookup.
		/// </summary>
		public FlaggedFeatures((string, bool)[] featureFlags)
		{
			FeatureFlags = featureFlags;
		}

		/// <summary>
		/// An unknown name returns false; if a name appears twice, the first pair's state wins.
		/// </summary>
		public bool IsEnabled(string featureFlag)
		{
			if (!FeatureFlags.Any(f => f.Item1 == featureFlag))
				return false;

			return FeatureFlags.First(f => f.Item1 == featureFlag).Item2;
		}
	}
}
