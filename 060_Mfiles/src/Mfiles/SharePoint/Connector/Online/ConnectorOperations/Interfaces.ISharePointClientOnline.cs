/*
 * Declares the SharePoint Online client contract: CSOM loading and querying, opening webs by path
 * or id, reading change logs, building display-name paths, and a map from SharePoint user ids to
 * Azure AD object ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Core;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    /// <summary>
    /// An interface that defines what is needed to communicate with SharePoint implementation, where these
    /// SharePoint specific things have been taken into account.
    /// </summary>
    public interface ISharePointClientOnline : IClientAdaptor, IAuthorizationInfoSource
    {
        Microsoft.SharePoint.Client.Web Web { get; }
        string GetDisplayNameAsPath(ConnectorIdentity connectorIdentity);
        bool IsSiteAdmin { get; }
        string WebRootTitle { get; }
        string WebRootServerRelativeUrl { get; }
        string GetDisplayNameAsPath(string serverRelativeUrl, DisplayNameCache.NodeKind nodeKind,
            string nearestWebUrl);

        /// <summary>
        /// Mirrors CSOM loading: the retrieval expressions name the properties to fetch, such as
        /// those returned by GetUserPropertiesToLoad.
        /// </summary>
        void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals)
            where T : ClientObject;

        IEnumerable<T> LoadQuery<T>(ClientObjectCollection<T> clientObjects) where T : ClientObject;
        IEnumerable<T> LoadQuery<T>(IQueryable<T> clientObjects) where T : ClientObject;
        /// <summary>
        /// Pairs with TryGetAadObjectId and is keyed by the SharePoint integer principal id.
        /// </summary>
        void AddAadObjectId(int sharepointId, string aadObjectId);
        bool TryGetAadObjectId(int sharepointId, out string aadObjectId);
        Web OpenWebUsingPath(ResourcePath path);
        Web OpenWebById(Guid id);
        ChangeCollection GetChanges(ChangeQuery query);
    }
}
