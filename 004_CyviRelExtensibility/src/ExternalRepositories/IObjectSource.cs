using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Interface for reading object data, visibility and file content from the repository.
	/// </summary>
	public interface IObjectSource
	{
		/// <summary>
		/// Retrieves information about the external objects given.
		/// </summary>
		/// <param name="itemIds">Identifiers of the external objects for which information is requested.</param>
		/// <param name="details">Information to read.</param>
		/// <returns>Responses the external objects.</returns>
		/// <exception cref="RepositoryTemporarilyUnavailableException">Thrown when the repository is temporarily unavailable.</exception>
		/// <exception cref="AuthenticationFailureException">Thrown when the stored authentication data is no longer valid.</exception>
		IEnumerable<ObjectVersionDataResponse> GetObjectData(IReadOnlyList<ObjectVersionIdentity> itemIds, ObjectVersionDataRequest details);

		/// <summary>
		/// Retrieves a value indicating whether the object versions are visible to the user.
		/// </summary>
		/// <param name="versions">The object versions to check.</param>
		/// <returns>Responses indicating which object versions are visible.</returns>
		/// <exception cref="RepositoryTemporarilyUnavailableException">Thrown when the repository is temporarily unavailable.</exception>
		/// <exception cref="AuthenticationFailureException">Thrown when the stored authentication data is no longer valid.</exception>
		IEnumerable<VersionVisibilityCheckResponse> GetVersionVisibilityToUser(IReadOnlyList<ObjectVersionIdentity> versions);

		/// <summary>
		/// Retrieves a value indicating whether the user has permission to
		/// view file associated to an object file version
		/// </summary>
		/// <param name="fileVersions">associated object file versions</param>
		/// <returns>Responses indicating whether a object file version is visible.</returns>
		/// <exception cref="RepositoryTemporarilyUnavailableException">Thrown when the repository is temporarily unavailable.</exception>
		/// <exception cref="AuthenticationFailureException">Thrown when the stored authentication data is no longer valid.</exception>
		IEnumerable<FileAccessCheckResponse> GetFileReadAccessForUser(IReadOnlyList<ObjectFileVersionIdentity> fileVersions);

		/// <summary>
		/// Downloads a file from the external object.
		/// </summary>
		/// <param name="objectId">Identifier of the object to download.</param>
		/// <param name="fileId">Identifier of the file to download.</param>
		/// <param name="request">The file version to download.</param>
		/// <exception cref="RepositoryTemporarilyUnavailableException">Thrown when the repository is temporarily unavailable.</exception>
		/// <exception cref="AuthenticationFailureException">Thrown when the stored authentication data is no longer valid.</exception>
		/// <returns>Information on the content of the file.</returns>
		FileContent DownloadFile(ObjectIdentity objectId, FileVersionIdentity fileId, ObjectVersionInfoRequest request);
	}
}
