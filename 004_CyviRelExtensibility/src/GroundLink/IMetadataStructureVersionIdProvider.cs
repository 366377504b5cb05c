namespace CyviRel.Extensibility.GroundLink
{
	/// <summary>
	/// Can be used to implement a different method for metadata structure version Id retrieval.
	/// If not implemented, default connection node based implementation is used.
	/// </summary>
	public interface IMetadataStructureVersionIdProvider
	{
		/// <summary>
		/// Resolves the current metadata structure version ID.
		/// </summary>
		/// <returns>Current metadata structure version ID.</returns>
		int ResolveMetadataStructureVersionId();
	}
}
