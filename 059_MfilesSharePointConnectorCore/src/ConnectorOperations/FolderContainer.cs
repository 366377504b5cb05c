/*
 * Exposes a SharePoint folder as a container that holds subfolders and files, and never webs or
 * lists. Each property read calls the delegate again to get the folder, so ListContainer can hand
 * in its list's root folder without fetching it up front.
 */
using System;
using System.Collections.Generic;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ExtensionMethods;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Core.HelperClasses;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
    public class FolderContainer : IContainer
    {
        /// <summary>
        /// Called on every access to ObjectInfoCarrier, Folders, Files or IsNullOnServer, not once,
        /// so any cost or change in what it returns appears on each read.
        /// </summary>
        private readonly Func<IFolderAdaptor> _getFolder;

        public IObjectInfoCarrier ObjectInfoCarrier => Folder;
        public IEnumerable<IWebAdaptor> Websites => new IWebAdaptor[0];
        public IEnumerable<IListAdaptor> Lists => new IListAdaptor[0];
        public IEnumerable<IFolderAdaptor> Folders => Folder.Folders;
        public IEnumerable<IFileAdaptor> Files => Folder.Files;
        public ConnectorIdentity Identity { get; }
        public ContainerType Type => ContainerType.Folder;
        public bool IsNullOnServer => Folder.IsNullOnServer;

        private IFolderAdaptor Folder => _getFolder();

        public FolderContainer(ConnectorIdentity identity, Func<IFolderAdaptor> getFolder)
        {
            // Only the identity is null-checked here; the delegate is stored as given.
            Identity = identity.EnsureNotNull(nameof(identity));
            _getFolder = getFolder;
        }

        /// <summary>
        /// Wraps a fixed folder in a closure so both constructors use the same delegate path.
        /// </summary>
        public FolderContainer(ConnectorIdentity identity, IFolderAdaptor sharePointFolder) : this(identity, () => sharePointFolder) {}
    }
}
