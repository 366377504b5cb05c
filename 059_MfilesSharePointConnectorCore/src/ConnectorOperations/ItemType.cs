/*
 * Distinguishes the two kinds of item the connector handles: objects and folders.
 */
namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
	public enum ItemType
	{
		Object,
		Folder
	}
}
