namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	/// <summary>
	/// Represents the parameters passed to Repository Connections.
	/// </summary>
	/// <typeparam name="TConfig">The type of Respository Connector Configuration.</typeparam>
	public class RepositoryConnectionParameters<TConfig>
	{

		/// <summary>
		/// The configuration for the connection.
		/// </summary>
		public TConfig Configuration { get; }

		/// <summary>
		/// Set by the caller. RepositoryConnection uses it to stop sessions from opening.
		/// </summary>
		public bool HasConfigurationErrors { get; }

		/// <summary>
		/// The directory to store any temporary files in.
		/// </summary>
		public string TempPath { get; private set; }

		/// <summary>
		/// The configured connection ID, exposed unchanged through
		/// RepositoryConnection.ConnectionId.
		/// </summary>
		public string ConnectionId { get; }

		/// <summary>
		/// Constructor.
		/// </summary>
		public RepositoryConnectionParameters(TConfig config, bool hasConfigurationErrors, string tempPath, string connectionId)
		{
			// All values are stored as given, with no checks. A null config will only fail later,
			// when a connection dereferences it.
			this.Configuration = config;
			this.HasConfigurationErrors = hasConfigurationErrors;
			this.TempPath = tempPath;
			this.ConnectionId = connectionId;
		}
	}
}
