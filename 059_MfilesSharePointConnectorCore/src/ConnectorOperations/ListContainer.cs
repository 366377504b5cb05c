/*
 * Presents a SharePoint list as a container whose folders and files are those of the list's root
 * folder, passed through an inner FolderContainer; webs and lists are always empty. The list and
 * the identity are both checked for null when the container is built.
 */
using System;
using System.Collections.Generic;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ExtensionMethods;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Core.HelperClasses;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
    public class ListContainer : IContainer
    {
        private IListAdaptor _list;
        private FolderContainer _itemContainer;

        public IObjectInfoCarrier ObjectInfoCarrier => _list;
        public IEnumerable<IWebAdaptor> Websites => new IWebAdaptor[0];
        public IEnumerable<IListAdaptor> Lists => new IListAdaptor[0];
        public IEnumerable<IFolderAdaptor> Folders => _itemContainer.Folders;
        public IEnumerable<IFileAdaptor> Files => _itemContainer.Files;
        public ConnectorIdentity Identity { get; }

        public ContainerType Type => ContainerType.List;
        public bool IsNullOnServer => _list.IsNullOnServer;
        public ListContainer(ConnectorIdentity identity, IListAdaptor sharePointList)
        {
            _list = sharePointList.EnsureNotNull(nameof(sharePointList));
            Identity = identity.EnsureNotNull(nameof(identity));
            // The lambda reads _list.RootFolder each time Folders or Files is used, so no root
            // folder is fetched during construction.
            _itemContainer = new FolderContainer(identity, () => _list.RootFolder);
        }
    }
}
