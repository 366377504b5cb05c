using System.Collections.Generic;
using CyviRel.Extensibility.Applications;
using MFilesAPI;
using IOperationContext = CyviRel.Extensibility.Applications.IOperationContext;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// A class for handling connections to an external repository. Implementations of this class will be used to
	/// create connections to the external repository.
	/// </summary>
	public interface IRepositoryConnectorService
		: IService
	{
		/// <summary>
		/// Gets the identifiers of the possible repository connection instances.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="refresh">True if the source should be queried for any changes that have occurred since the last call to this method. False to return the cached values.</param>
		/// <returns>The identifiers of the connections.</returns>
		IEnumerable<string> GetRepositoryConnectionIds(IOperationContext operationContext, bool refresh);

		/// <summary>
		/// Creates a new connection instance for the repository.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="connectionId">The connection identifier.</param>
		/// <returns>The connection.</returns>
		IRepositoryConnection CreateRepositoryConnection(IOperationContext operationContext, string connectionId);
	}
}
