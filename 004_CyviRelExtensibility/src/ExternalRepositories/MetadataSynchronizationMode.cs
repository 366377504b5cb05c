namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// How metadata is synchronized for objects of the repository.
	/// </summary>
	public enum MetadataSynchronizationMode
	{
		/// <summary>
		/// Metadata is migrated for managed objects.
		/// </summary>
		MigrateForManagedObjects,

		/// <summary>
		/// Objects are not managed.
		/// </summary>
		Unmanaged,

		/// <summary>
		/// Objects are managed as read-only.
		/// </summary>
		ManagedReadOnly
	}
}
