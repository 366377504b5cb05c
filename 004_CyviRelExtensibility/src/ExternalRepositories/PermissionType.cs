namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Type of object type permission.
	/// </summary>
	public enum PermissionType
	{
		/// <summary>
		/// An undetermined permission type, allow and deny explicitly set to false.
		/// </summary>
		Undefined,

		/// <summary>
		/// A permission type that allows some user or group to some permission.
		/// </summary>
		Allow,

		/// <summary>
		/// A permission type that denies some user or group some permission.
		/// </summary>
		Deny,
		// Other names callers use for the members above.
		Granted = Allow
	}
}
