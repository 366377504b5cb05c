using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.SharePoint.Client;
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    // The queries of the operation context that the site groups, the group look-up and the web
    // containers run.
    public partial class OnlineOperationContext
    {
        /// <summary>
        /// Loads the site groups and the site users with the given properties; the members of the
        /// groups the current user may view are loaded too unless the request marks them optional.
        /// </summary>
        protected void LoadSiteGroups(Web web, UserGroupDataRequest request, Expression<Func<Group, object>>[] groupProperties, Expression<Func<User, object>>[] userProperties)
        {
            _sharePointOnlineClient.Load(web.SiteGroups, groups => groups.Include(groupProperties));
            _sharePointOnlineClient.Load(web.SiteUsers, users => users.Include(userProperties));
            ExecuteQuery();

            if (request == null || request.Members.Usage != RequestPartUsage.Optional)
            {
                LoadSiteGroupMembers(web.SiteGroups, userProperties);
            }
        }

        private void LoadSiteGroupMembersInBatchs(List<Group> groups, Expression<Func<User, object>>[] userProperties)
        {
            // One round trip for the members of the whole batch.
            foreach (Group group in groups)
            {
                _sharePointOnlineClient.Load(group.Users, users => users.Include(userProperties));
            }
            ExecuteQuery();
        }

        /// <summary>
        /// The site group with the id, with its members when asked for; null when the site has no
        /// such group, so that callers can look among the site users next.
        /// </summary>
        protected Principal SearchFromSiteGroups(int idOnSite, Web web, Expression<Func<Group, object>>[] groupProperties, Expression<Func<User, object>>[] userProperties, bool includeMembers)
        {
            try
            {
                Group group = web.SiteGroups.GetById(idOnSite);
                _sharePointOnlineClient.Load(group, groupProperties);
                if (includeMembers)
                {
                    _sharePointOnlineClient.Load(group.Users, users => users.Include(userProperties));
                }
                ExecuteQuery();
                return group;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The web with its lists and, in batches of the given size (-1: all at once, 0: none), the
        /// sub-webs the current user can see.
        /// </summary>
        private WebContainer GetWebContainer(ConnectorIdentity identity, FolderDataRequest folderDataRequest, int batchSize, bool includeChildren)
        {
            Web web = _sharePointOnlineClient.OpenWebUsingPath(ResourcePath.FromDecodedUrl(identity.SharePointUrl.Value));
            _sharePointOnlineClient.Load(web, OnlineWebAdaptor.GetPropertiesToLoad(FolderPermissionsNeeded(folderDataRequest), includeChildren, _blacklist));

            WebCollection subWebs = null;
            if (batchSize != 0)
            {
                subWebs = web.GetSubwebsForCurrentUser(null);
                _sharePointOnlineClient.Load(subWebs, webs => webs.Include(OnlineWebAdaptor.GetPropertiesToLoad(false, false, _blacklist)));
            }

            ExecuteQuery();

            OnlineWebAdaptor webAdaptor = new OnlineWebAdaptor(web, subWebs ?? new WebCollection(), _blacklist, HasAzureADAwareness, _sharePointOnlineClient.SiteId.ToString());
            return new WebContainer(identity, webAdaptor);
        }
    }
}

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    using Mfiles.SharePoint.Connector.Online.Adaptors.AzureADAwareSharePoint;

    public partial class AzureADAwareOnlineOperationContext
    {
        /// <summary>
        /// The site user with the id, loaded with the properties the Azure AD aware adaptor reads;
        /// null when the id is no site user id or the site has no such user.
        /// </summary>
        private User SearchFromSiteUsers(string userId, Web web, bool includeGroupMemberships)
        {
            if (!int.TryParse(userId, out int idOnSite))
            {
                return null;
            }

            return SearchFromSiteUsers(idOnSite, web, AzureADAwareOnlinePrincipalAdaptor.GetUserPropertiesToLoad(includeGroupMemberships));
        }
    }
}
