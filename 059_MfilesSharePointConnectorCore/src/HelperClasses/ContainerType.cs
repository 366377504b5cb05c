/*
 * Names the three SharePoint container levels: web, list and folder.
 */
namespace Mfiles.SharePoint.Connector.Core.HelperClasses
{
	public enum ContainerType
	{
		Web,
		List,
		Folder
	}
}
