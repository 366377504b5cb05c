namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// How an authentication request part (e.g. username, password) is used.
	/// </summary>
	public enum RequestPartUsage
	{
		/// <summary>
		/// The request part is not used in the authentication method.
		/// </summary>
		Ignored,

		/// <summary>
		/// The request part is required to complete the authentication method.
		/// </summary>
		Required,

		/// <summary>
		/// The request part is used but optional to complete the authentication method.
		/// </summary>
		Optional,
		// Other names callers use for the members above.
		Mandatory = Required,
		Needed = Required,
		None = Ignored,
		Read = Required
	}
}
