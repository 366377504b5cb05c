using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.Terminologies;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// A class for handling connections to an external repository. Implementations of this class will be used to
	/// create connections to the external repository.
	/// </summary>
	public interface IRepositoryConnection
	{
		/// <summary>
		/// Whether the repository is capable of opening sessions right now.
		/// </summary>
		/// <remarks>
		/// Some repositories may take some time to connect to, and this
		/// property will return false while the connection is being established.
		/// </remarks>
		bool CanOpenSessions { get; }

		/// <summary>
		/// Opens a new session to the repository.
		/// </summary>
		/// <param name="sessionInformation">The session information.</param>
		/// <returns>The opened session.</returns>
		/// <exception cref="AuthenticationException">Thrown when the provided authentication is invalid -- <paramref name="sessionInformation.AuthenticationData"/> does not contain parseable authentication information.</exception>
		/// <exception cref="AuthenticationFailureException">Thrown when the provided authentication is parseable but not valid.</exception>
		IRepositorySession Open(RepositorySessionInformation sessionInformation);

		/// <summary>
		/// Retrieves the terminology from the repository.
		/// </summary>
		/// <param name="authenticationData">The authentication data.</param>
		/// <returns>The terminology.</returns>
		ITerminology GetTerminology(AuthenticationData authenticationData);

		/// <summary>
		/// Gets information about the repository type.
		/// </summary>
		RepositoryConnectorDeclaration Declaration { get; }

		/// <summary>
		/// Gets the supported methods for <see cref="Authentication.AuthenticationData"/> for this repository connection.
		/// </summary>
		/// <param name="reason">The reason for choosing an authentication method.</param>
		AuthenticationInfoCollection GetSupportedAuthentications(AuthenticationReason reason);

		/// <summary>
		/// Gets the connection information for this connection.
		/// </summary>
		ConnectionInfo GetConnectionInfo();

		/// <summary>
		/// Gets the icon for this connection.
		/// </summary>
		RepositoryIcon GetConnectionIcon();
	}
}
