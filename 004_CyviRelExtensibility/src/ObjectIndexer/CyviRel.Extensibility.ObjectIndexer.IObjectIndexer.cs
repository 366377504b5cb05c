using MFilesAPI;

namespace CyviRel.Extensibility.ObjectIndexer
{
	using CyviRel.Extensibility.Applications;

	/// <summary>
	/// An object indexer.
	/// </summary>
	/// <seealso cref="IObjectIndexerService"/>
	public interface IObjectIndexer
	{
		/// <summary>
		/// The ID of the objectIndexer.
		/// </summary>
		string Id { get; }

		/// <summary>
		/// Gets the current object indexer configuration.
		/// </summary>
		ObjectIndexerConfiguration Configuration { get; }

		/// <summary>
		/// Indexes objects.
		/// </summary>
		/// <param name="operationContext">The application's operation context.</param>
		/// <param name="objectsToIndex">The objects to index.</param>
		void IndexObjects(IOperationContext operationContext, ObjectVersionAndPropertiesOfMultipleObjects objectsToIndex);

		/// <summary>
		/// Indexes destroyed objects.
		/// </summary>
		/// <param name="operationContext">The application's operation context.</param>
		/// <param name="objectId">The destroyed object's ID.</param>
		void IndexDestroyedObjects(IOperationContext operationContext, ObjIDs objectId);
	}
}
