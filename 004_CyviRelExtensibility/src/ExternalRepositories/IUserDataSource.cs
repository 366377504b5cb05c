using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// A provider for users and user groups.
	/// </summary>
	public interface IUserDataSource
	{
		/// <summary>
		/// Reads the requested data for the specified users.
		/// </summary>
		/// <param name="users">The users.</param>
		/// <param name="request">Information to read.</param>
		/// <returns>Responses for the specified users.</returns>
		/// <exception cref="RepositoryTemporarilyUnavailableException">Thrown when the repository is temporarily unavailable.</exception>
		/// <exception cref="AuthenticationFailureException">Thrown when the stored authentication data is no longer valid.</exception>
		IEnumerable<UserDataResponse> GetUserData(IReadOnlyList<UserIdentity> users, UserDataRequest request);

		/// <summary>
		/// Reads the requested data for the specified user groups.
		/// </summary>
		/// <param name="groups">The user groups.</param>
		/// <param name="request">Information to read.</param>
		/// <returns>Responses for the specified user groups.</returns>
		/// <exception cref="RepositoryTemporarilyUnavailableException">Thrown when the repository is temporarily unavailable.</exception>
		/// <exception cref="AuthenticationFailureException">Thrown when the stored authentication data is no longer valid.</exception>
		IEnumerable<UserGroupDataResponse> GetUserGroupData(IReadOnlyList<UserGroupIdentity> groups, UserGroupDataRequest request);

		/// <summary>
		/// Reads the requested data for ALL user groups.
		/// </summary>
		/// <param name="request">Information to read.</param>
		/// <returns>Data for ALL user groups.</returns>
		/// <exception cref="RepositoryTemporarilyUnavailableException">Thrown when the repository is temporarily unavailable.</exception>
		/// <exception cref="AuthenticationFailureException">Thrown when the stored authentication data is no longer valid.</exception>
		IEnumerable<UserGroupData> GetAllUserGroupData(UserGroupDataRequest request);
	}
}
