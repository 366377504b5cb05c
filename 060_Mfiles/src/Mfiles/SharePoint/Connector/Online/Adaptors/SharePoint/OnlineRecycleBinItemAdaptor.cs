/*
 * Exposes the id, leaf name and title of one CSOM recycle bin item and passes restore requests on
 * to it.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Microsoft.SharePoint.Client;
using System;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    internal class OnlineRecycleBinItemAdaptor : IRecycleBinItemAdaptor
    {
        #region privates

        RecycleBinItem _item;

        #endregion

        #region from IRecycleBinItemAdaptor

        public Guid Id => _item.Id;

        public string LeafName => _item.LeafName;

        public string Title => _item.Title;

        public OnlineRecycleBinItemAdaptor(RecycleBinItem item)
        {
            _item = item;
        }

        public void Restore()
        {
            // Like other CSOM calls, the restore is queued on the item's client context and takes
            // effect when that context executes its query.
            _item.Restore();
        }

        #endregion
    }
}
