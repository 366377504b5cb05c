using MFilesAPI;

namespace CyviRel.Extensibility.ExternalRepositories.Exceptions
{
	/// <summary>
	/// The kind of authentication failure.
	/// </summary>
	public enum AuthenticationFailureKind
	{
		/// <summary>
		/// The most recent attempt to authenticate failed, for example due to invalid credentials.
		/// </summary>
		Credentials,

		/// <summary>
		/// The system cannot proceeds as-is without human intervention.
		/// </summary>
		Fatal,
		// Other names callers use for the members above.
		AccountLocked = Fatal
	}
}
