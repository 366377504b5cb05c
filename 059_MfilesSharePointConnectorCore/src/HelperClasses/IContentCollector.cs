/*
 * Collects a container's contents as FolderContents, taking separate requests for object data and
 * for folder data.
 */
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.HelperClasses
{
	public interface IContentCollector
	{
		FolderContents CollectContainerContents(
            IContainer container,
            ObjectVersionDataRequest objectDataRequest,
            FolderDataRequest folderDataRequest
            );
	}
}
