using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.GroundLink;

namespace CyviRel.Extensibility.Framework
{
	/// <summary>
	/// Extension methods for <see cref="IOperationContext"/>.
	/// </summary>
	public static class OperationContextExtensionMethods
	{
		/// <summary>
		/// Gets metadata structure version ID for this operation context.
		/// </summary>
		/// <param name="context">The current operation context.</param>
		/// <returns>ID of the metadata structure version.</returns>
		public static int GetMetadataStructureVersionId(this IOperationContext context)
		{
			// If the operation context provides the capability directly, use that.
			if (context is IMetadataStructureVersionIdProvider versionIdProvider)
			{
				// Contexts that resolve the version themselves are asked directly, so the
				// transaction vault is only reached when that capability is absent.
				return versionIdProvider.ResolveMetadataStructureVersionId();
			}
			
            // Fallback to the more indirect route using the transaction vault.
			return context.TransactionVault.GetMetadataStructureVersionID();
		}
	}
}
