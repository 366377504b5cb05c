/*
 * Presents a SharePoint web as a container of its subwebs and non-hidden lists; it never holds
 * folders or files directly. Each property reads the adaptor again, so results follow the
 * adaptor's current collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ExtensionMethods;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Core.HelperClasses;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
    public class WebContainer : IContainer
    {
        private IWebAdaptor _web;

        public IObjectInfoCarrier ObjectInfoCarrier => _web;
        public IEnumerable<IWebAdaptor> Websites => _web.Webs;
        /// <summary>
        /// Hidden lists are filtered out again on every enumeration.
        /// </summary>
        public IEnumerable<IListAdaptor> Lists => _web.Lists.Where(l => !l.Hidden);
        public IEnumerable<IFolderAdaptor> Folders => new IFolderAdaptor[0];
        public IEnumerable<IFileAdaptor> Files => new IFileAdaptor[0];
        public ConnectorIdentity Identity { get; }
        public ContainerType Type => ContainerType.Web;
        public bool IsNullOnServer => _web.IsNullOnServer;

        public WebContainer(ConnectorIdentity identity, IWebAdaptor sharePointWeb)
        {
            _web = sharePointWeb.EnsureNotNull(nameof(sharePointWeb));
            Identity = identity.EnsureNotNull(nameof(identity));
        }
    }
}
