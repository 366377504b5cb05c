/*
 * Wraps a CSOM recycle bin collection, turning its items into OnlineRecycleBinItemAdaptor
 * instances either by id or by enumeration.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    internal class OnlineRecycleBinAdaptor : IRecycleBinAdaptor
    {

        #region privates

        RecycleBinItemCollection _recycleBin;

        #endregion

        #region from IRecycleBinAdapter

        /// <summary>
        /// Reflects the items loaded into the collection.
        /// </summary>
        public int Count => _recycleBin.Count;

        public OnlineRecycleBinAdaptor(RecycleBinItemCollection sharePointRecycleBin)
        {
            _recycleBin = sharePointRecycleBin;
        }

        public IRecycleBinItemAdaptor GetById(Guid id)
        {
            // The item is wrapped directly; whether it exists is only known once the context runs
            // its query.
            return new OnlineRecycleBinItemAdaptor(_recycleBin.GetById(id));
        }

        public IEnumerable<IRecycleBinItemAdaptor> GetContents()
        {
            // Lazy: every enumeration wraps each item in a new adaptor.
            return _recycleBin.Select(i => new OnlineRecycleBinItemAdaptor(i));
        }
    }
    #endregion
}
