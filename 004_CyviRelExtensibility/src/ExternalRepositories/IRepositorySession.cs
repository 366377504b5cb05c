using MFilesAPI;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Provides information about objects in an external repository.
	/// </summary>
	/// <remarks>
	/// All functionality in this interface must be thread-safe.
	/// </remarks>
	public interface IRepositorySession : IObjectSource
	{
		/// <summary>
		/// Pings the repository session to keep the session alive or check that it is still active.
		/// </summary>
		/// <exception cref="RepositoryTemporarilyUnavailableException">Thrown when the repository is temporarily unavailable.</exception>
		/// <exception cref="AuthenticationFailureException">Thrown when the stored authentication data is no longer valid.</exception>
		void Ping();

		/// <summary>
		/// Gets the data for the user associated with the current session.
		/// </summary>
		/// <param name="request">Information to read.</param>
		/// <returns>The user data.</returns>
		/// <exception cref="RepositoryTemporarilyUnavailableException">Thrown when the repository is temporarily unavailable.</exception>
		/// <exception cref="AuthenticationFailureException">Thrown when the stored authentication data is no longer valid.</exception>
		UserData GetCurrentUserData(UserDataRequest request);
	}
}
