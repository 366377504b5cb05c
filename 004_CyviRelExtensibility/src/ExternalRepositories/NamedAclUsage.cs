namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// The named ACL usage as configured by <see cref="MetadataSynchronizationMode.MigrateForManagedObjects"/> metadata synchronization.
	/// </summary>
	public enum NamedAclUsage
	{
		/// <summary>
		/// Don't use named ACL's at all.
		/// </summary>
		Never,

		/// <summary>
		/// Use named ACL's only when the connector doesn't provide specific permissions.
		/// </summary>
		AsFallback,

		/// <summary>
		/// Always try to use named ACL's instead of the connector provided permissions.
		/// </summary>
		Always
	}
}
