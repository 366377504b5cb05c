namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Behavior to use when mapping users/groups to all user groups or test connection users
	/// </summary>
	public enum LoginGroupAssociation
	{
		/// <summary>
		/// Automatic behavior determined by the login format
		/// </summary>
		/// <remarks>Automatically handles all user groups as groups and test connection users as single users.
		/// </remarks>
		Automatic,

		/// <summary>
		/// Map the login as a group
		/// </summary>
		Yes,

		/// <summary>
		/// Map the login as a single user.
		/// </summary>
		No
	}

	/// <summary>
	/// Different user types
	/// </summary>
	public enum MFilesUserType
	{
		/// <summary>
		/// A normal user.
		/// </summary>
		NormalUser,

		/// <summary>
		/// A common user.
		/// </summary>
		CommonUser,

		/// <summary>
		/// A background user.
		/// </summary>
		BackgroundUser,

		/// <summary>
		/// A permissions retriever user.
		/// </summary>
		PermissionsRetrieverUser,
		// Other names callers use for the members above.
		MFiles = NormalUser
	}
}
