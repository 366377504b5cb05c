/*
 * Deletes one object by identity, with a flag that chooses permanent destruction, and reports the
 * updated version data.
 */
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers
{
	public interface IObjectDeleter : IHelperClass
	{
		UpdatedObjectVersionDataResponse DeleteObject(ObjectVersionIdentity identity, bool destroyPermanently);
	}
}
