namespace CyviRel.Extensibility.ObjectIndexer
{
	using CyviRel.Extensibility.Applications;

	/// <summary>
	/// A service that allow its applications to integrate with external object indexers.
	/// </summary>
	/// <remarks>
	/// A public application should register new object indexers with the <see cref="ObjectIndexers"/> collection whenever the application starts.
	/// Whenever objects are indexed the service will then call the object indexer's callback methods a.k.a. <see cref="IObjectIndexer.IndexObjects"/> and <see cref="IObjectIndexer.IndexDestroyedObjects"/>.
	/// </remarks>
	/// <seealso cref="IObjectIndexer"/>
	public interface IObjectIndexerService : IService
	{
		/// <summary>
		/// The object indexer collection.
		/// Use this to add object indexers whenever your application starts.
		/// </summary>
		/// <seealso cref="ObjectIndexerCollection"/>
		ObjectIndexerCollection ObjectIndexers { get; }
	}
}
