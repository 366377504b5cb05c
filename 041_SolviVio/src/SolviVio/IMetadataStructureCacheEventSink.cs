using SolviVio.MetadataCache;

namespace SolviVio
{
	/// <summary>
	/// Contains methods to handle metadata updates from the server.
	/// </summary>
	public interface IMetadataStructureCacheEventSink
		: SolviVio.Common.IMethodSource
	{
		/// <summary>
		/// Sets the target for updates.
		/// </summary>
		/// <param name="cache">The cache to store the data into.</param>
		void SetTargetCache(SolviVio.MetadataCache.IMetadataStructureCacheUpdate cache);
	}
}
