/*
 * Declares a session that collects webs, lists, list items and files by web id and list or file
 * id, and a factory that opens such a session for a given ISharePointClientOnline client.
 */
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using System;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public interface IObjectCollectionSession
    {
        IWebAdaptor CollectWeb(Guid webId, bool allProperties = false);
        IObjectInfoCarrier CollectObjectFromListItem(Guid webId, Guid listId, int listItemId, string changeType);
        IFileAdaptor CollectFileFromWeb(Guid webId, Guid fileId, string changeType);
        IListAdaptor CollectList(Guid webId, Guid listId, string changeType);
        IEnumerable<IChange> GetItemChangesForFiles(IEnumerable<IChange> changes);
    }

    public interface IObjectCollectionSessionFactory
    {
        IObjectCollectionSession CreateNewSession(
            ISharePointClientOnline client);
    }
}
