/*
 * Bundles a SharePoint file adaptor with its connector identity, optional version data and the
 * display name of its parent folder.
 */
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
	/// <summary>
	/// Represent a SharePoint file or folder that can be used throughout the Connector.
	/// </summary>
	public class ConnectorFile : IConnectorFile
	{
		public ConnectorIdentity ConnectorIdentity { get; }
		
		public IFileAdaptor File { get; }
		
		public ObjectVersionData ObjectVersionData { get; }
		
		/// <summary>
		/// Built again on each read from the identity and the file's TimeLastModified, so it
		/// follows any change to that time.
		/// </summary>
		public ObjectVersionIdentity ObjectVersionIdentity => ConnectorIdentity.AsObjectVersionIdentity(File.TimeLastModified);
		
		/// <summary>
		/// Null when no ObjectVersionData was supplied.
		/// </summary>
		public ObjectVersionInfo ObjectVersionInfo => ObjectVersionData?.ObjectVersionInfo;
		
		public string ParentFolderDisplayName { get; }

		public ConnectorFile(IFileAdaptor file, ConnectorIdentity connectorIdentity, ObjectVersionData objectVersionData, string parentFolderDisplayName)
		{
			File = file;
			ConnectorIdentity = connectorIdentity;
			ObjectVersionData = objectVersionData;
			ParentFolderDisplayName = parentFolderDisplayName;
		}
	}
}
