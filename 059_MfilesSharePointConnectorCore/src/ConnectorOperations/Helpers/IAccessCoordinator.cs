/*
 * Declares check-in, checkout and undo-checkout of one object version, each returning an
 * UpdatedObjectVersionDataResponse, and a bool checkout check. It also inherits the callback
 * setters of IHelperClass.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers
{
	public interface IAccessCoordinator : IHelperClass
	{
		UpdatedObjectVersionDataResponse CheckFileIn(ObjectVersionIdentity identity, string currentUser);

		UpdatedObjectVersionDataResponse CheckFileOut(ObjectVersionIdentity identity);

		UpdatedObjectVersionDataResponse UndoFileCheckOut(ObjectVersionIdentity identity, string currentUser);

		bool VerifyCheckOut(ObjectVersionIdentity identity);
	}
}
