using CyviRel.Extensibility.Applications;
using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalObjectTypeServices
{
  /// <summary>
  /// This service provides access to content databases and how to connect to these.
  /// </summary>
  public interface IExternalObjectTypeService : IService
  {
    /// <summary>
    /// Returns a list of identifiers of content databases to which it is possible to connect.
    /// </summary>
    /// <returns>The list of identifiers.</returns>
    IEnumerable<string> GetConnectionIds( IOperationContext operationContext, bool refresh );

    /// <summary>
    /// Opens a connection to the external content database identified by the connection string.
    /// </summary>
    /// <param name="operationContext">The operation context.</param>
    /// <param name="connectionString">The connection string of the data connection.</param>
    /// <returns>The connection to the data source.</returns>
    IExternalObjectTypeConnection OpenConnection( IOperationContext operationContext, string connectionString );
  }
}
