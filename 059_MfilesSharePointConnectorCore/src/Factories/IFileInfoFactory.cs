/*
 * Turns a file info carrier plus its parent object's identity into ObjectFileInfo.
 */
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
	public interface IFileInfoFactory
	{
		ObjectFileInfo CreateFileVersionInfo(IFileInfoCarrier file, Identity parentObjectIdentity);
    }
}
