/*
 * Builds FolderData from an object info carrier, a folder data request and the folder's connector
 * identity.
 */
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
	public interface IFolderDataFactory
	{
		FolderData CreateFolderData(IObjectInfoCarrier objectInfoCarrier, FolderDataRequest folderDataRequest, 
            ConnectorIdentity identity);
	}
}
