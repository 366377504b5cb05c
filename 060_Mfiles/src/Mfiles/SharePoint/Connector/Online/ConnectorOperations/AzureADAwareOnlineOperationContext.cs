/*
 * Resolves users and groups for a SharePoint Online site by combining SharePoint principals with
 * Azure AD directory objects fetched through the graph client. Group ids in the directory-object
 * format go straight to the graph client. Other ids are first looked up among the site groups and
 * then among the site users. A site user whose login marks it as a tenant or federated group is
 * turned into a directory object. GetSiteGroups collects these domain groups and their nested
 * groups recursively, logs the ones the directory cannot find, removes duplicates by Id and
 * appends the viewable SharePoint groups. The shared _directoryObjectGetter turns not-found errors
 * into null, so nested lookups skip missing objects instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using Mfiles.SharePoint.Connector.Online.Adaptors.AzureADAwareSharePoint;
using Mfiles.SharePoint.Connector.Online.Adaptors.AzureAD;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.ExternalRepositories;
using System.Diagnostics;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    public partial class AzureADAwareOnlineOperationContext : OnlineOperationContext
    {
        private readonly IGraphClient _graphClient;
        /// <summary>
        /// Shared lookup used by CollectNestedDomainGroups and handed to site-group adaptors. A
        /// GraphException is converted first: a not-found result becomes null, and any other
        /// converted error is thrown.
        /// </summary>
        private readonly Func<string, bool, bool, DirectoryObjectData> _directoryObjectGetter;

        public AzureADAwareOnlineOperationContext(ISharePointClientOnline sharePointOnlineClient, IGraphClient graphClient, Configuration configuration, HelperContainer helperContainer, IFactoryComplex factoryComplex)
            : base(sharePointOnlineClient, configuration, helperContainer, factoryComplex)
        {
            if (graphClient == null)
                throw new ArgumentNullException(nameof(graphClient));

            _graphClient = graphClient;

            if (_graphClient != null)
            {
                // The lambda captures _graphClient and always passes false as the last search
                // argument.
                _directoryObjectGetter = (string aadObjectId, bool includeOwners, bool includeMembers) =>
                {
                    try
                    {
                        return _graphClient.SearchDirectoryObjectFromAzureAD(aadObjectId, includeOwners, includeMembers, false);
                    }
                    catch (GraphException exception)
                    {
                        var connectorError = GraphExceptionConverter.ConvertException(exception);
                        if (connectorError is NotFoundException)
                            return null;
                        throw connectorError;
                    }
                    catch (NotFoundException)
                    {
                        return null;
                    }
                };
            }
        }

        /// <summary>
        /// Builds the adaptor with a null directory getter, so this adaptor gets no
        /// not-found-tolerant lookup.
        /// </summary>
        protected override IPrincipalAdaptor GetCurrentUser(bool includeGroupMemberships = false)
        {
            var user = this._sharePointOnlineClient.Web.CurrentUser;

            var propertiesToLoad = AzureADAwareOnlinePrincipalAdaptor.GetUserPropertiesToLoad(includeGroupMemberships);

            this._sharePointOnlineClient.Load(user, propertiesToLoad);
            // CSOM properties requested by Load cannot be read until ExecuteQuery has run.
            // Building the adaptor before this would read properties that are not yet loaded.
            this.ExecuteQuery();

            return new AzureADAwareOnlinePrincipalAdaptor(user, this._sharePointOnlineClient.SiteId.ToString(), null);
        }

        protected override IEnumerable<IPrincipalAdaptor> GetSiteGroups(UserGroupDataRequest request)
        {
            var web = this._sharePointOnlineClient.Web;

            var groupProperties = AzureADAwareOnlinePrincipalAdaptor.GetGroupPropertiesToLoad(includeGroupMembers: false);
            var memberProperties = AzureADAwareOnlinePrincipalAdaptor.GetUserPropertiesToLoad(includeGroupMemberships: false);

            // The loop below reads web.SiteUsers and the later steps read web.SiteGroups, both
            // after this call.
            LoadSiteGroups(web, request, groupProperties, memberProperties);

            var principals = new List<IPrincipalAdaptor>();
            var domainGroups = new List<IPrincipalAdaptor>();

            // Every site user that is not a plain user is treated as a possible cloud group and is
            // resolved through Azure AD.
            var siteUsers = web.SiteUsers.Where(u => u.PrincipalType != PrincipalType.User).ToList();

            // The list is created only when a group is missing, so a null list means nothing is
            // written to the event log.
            List<Tuple<string, string>> cloudGroupsIdsThatCanNotBeFound = null;

            foreach (var cloudGroup in siteUsers)
            {
                bool notFoundInAzureAD = false;
                try
                {
                    // Members are requested here so that CollectNestedDomainGroups can walk
                    // domainGroup.Members.
                    var domainGroup = GetDomainGroupPrincipal(cloudGroup, true);
                    domainGroups.Add(domainGroup);
                    CollectNestedDomainGroups(domainGroup, domainGroups);
                    // The finally block still runs after this continue, but notFoundInAzureAD is
                    // still false, so nothing is recorded.
                    continue;
                }
                catch (GraphException ex)
                {
                    var connectorError = GraphExceptionConverter.ConvertException(ex);
                    if (connectorError is NotFoundException)
                        notFoundInAzureAD = true;
                    else
                        throw connectorError;
                }
                catch (NotFoundException)
                {
                    notFoundInAzureAD = true;
                }
                finally
                {
                    // Only not-found groups are recorded. Any other converted error has already
                    // been thrown and leaves the method once this block has run.
                    if (notFoundInAzureAD)
                    {
                        if (cloudGroupsIdsThatCanNotBeFound == null)
                            cloudGroupsIdsThatCanNotBeFound = new List<Tuple<string, string>>();
                        // The id is the text after the last '|' in the login name; for
                        // "c:0t.c|tenant|<guid>" the id is "<guid>".
                        var fullId = cloudGroup.LoginName.Split('|').Last();
                        cloudGroupsIdsThatCanNotBeFound.Add(new Tuple<string, string>(cloudGroup.Title, fullId));
                    }
                }
            }

            if (cloudGroupsIdsThatCanNotBeFound != null)
            {
                string messageText = "These domain groups couldn't be found in Azure AD:\n\n";
                foreach (var cloudGroup in cloudGroupsIdsThatCanNotBeFound)
                    messageText += "- Name: " + cloudGroup.Item1 + ", ID: " + cloudGroup.Item2 + " \n";
                messageText += "\nThese groups will be skipped during synchronization.";

                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "M-Files Connector for SharePoint Online";
                    // The missing groups are written as one Warning entry with event id 3. The
                    // method does not fail because of them.
                    eventLog.WriteEntry(messageText.ToString(), EventLogEntryType.Warning, 3);
                }
            }

            // Duplicates by Id are removed, and the first occurrence is kept. A nested group
            // reached through several parents is therefore returned once.
            foreach (var domainGroup in domainGroups)
            {
                if (!principals.Any(g => g.Id == domainGroup.Id))
                    principals.Add(domainGroup);
            }

            // SharePoint groups whose membership the current user can view are added after the
            // domain groups and are not checked against them by Id. These adaptors receive the
            // not-found-tolerant getter.
            var customSpGroups = web.SiteGroups
                .Where(g => g.CanCurrentUserViewMembership)
                .Select(g => (IPrincipalAdaptor)new AzureADAwareOnlinePrincipalAdaptor(g, this._sharePointOnlineClient.SiteId.ToString(), _directoryObjectGetter));

            principals.AddRange(customSpGroups);

            foreach (var group in web.SiteGroups.Where(g => g.CanCurrentUserViewMembership))
            {
                foreach (var user in group.Users.Where(u => u.PrincipalType == PrincipalType.User))
                {
                    // The SharePoint user id is mapped to its AAD object id on the client; a null
                    // NameId is passed when AadObjectId is null.
                    this._sharePointOnlineClient.AddAadObjectId(user.Id, user.AadObjectId?.NameId);
                }
            }

            return principals;
        }

        protected override IPrincipalAdaptor GetGroup(string groupId, bool includeMembers)
        {
            // Ids in directory-object format carry an owners flag. For example, an id ending in
            // the owner postfix selects the group's owners instead of its members.
            if (AzureADObjectAdaptor.ExtractId(groupId, out var id, out var ownersGroup))
            {
                return GetGroupFromAzureAD(id, ownersGroup, includeMembers);
            }
            else
            {
                // If id is not in AAD ObjectId format (GUID + postfix), search from SharePoint site
                return GetGroupFromSharepoint(groupId, includeMembers);
            }
        }

        private IPrincipalAdaptor GetGroupFromAzureAD(string groupId, bool ownersGroup, bool includeMembers)
        {
            try
            {
                // Only the list that will be used is requested. With ownersGroup true and
                // includeMembers true, owners are loaded and members are not. With includeMembers
                // false, neither list is loaded.
                var directoryObjectData = _graphClient.SearchDirectoryObjectFromAzureAD(groupId, includeMembers && ownersGroup, includeMembers && !ownersGroup, false);
                var members = ownersGroup ? directoryObjectData.Owners : directoryObjectData.Members;
                return new AzureADObjectAdaptor(directoryObjectData.DirectoryObject, ownersGroup, members);
            }
            catch (GraphException ex)
            {
                // Every graph error, not-found included, is rethrown as a converted connector
                // error; there is no null fallback here.
                throw GraphExceptionConverter.ConvertException(ex);
            }
        }

        private IPrincipalAdaptor GetGroupFromSharepoint(string groupId, bool includeMembers)
        {
            var web = this._sharePointOnlineClient.Web;

            // When the id cannot be parsed, the site-group search is skipped and the code falls
            // straight back to the site users.
            bool success = AzureADAwareOnlinePrincipalAdaptor.ExtractId(groupId, out var id, out string viewSuffix);

            Microsoft.SharePoint.Client.Principal principal = null;
            if (success)
            {
                principal = SearchFromSiteGroups(id, web,
                    AzureADAwareOnlinePrincipalAdaptor.GetGroupPropertiesToLoad(false),
                    AzureADAwareOnlinePrincipalAdaptor.GetUserPropertiesToLoad(false), includeMembers);
            }

            if (principal == null)
            {
                principal = SearchFromSiteUsers(groupId, web, false); // <- May be a user group available through AAD
                if (principal == null)
                    throw new NotFoundException("Could not find user group with id: " + groupId);

                try
                {
                    // A site user whose login is not a domain-group login comes back as a plain
                    // principal adaptor without a directory getter.
                    var domainGroup = GetDomainGroupPrincipal(principal, includeMembers);
                    if (domainGroup != null)
                        return domainGroup;
                }
                catch (GraphException exception)
                {
                    throw GraphExceptionConverter.ConvertException(exception);
                }
            }

            // Reached only for a site group found by id, or when the domain-group lookup returns
            // null.
            return new AzureADAwareOnlinePrincipalAdaptor(principal, this._sharePointOnlineClient.SiteId.ToString(), this._directoryObjectGetter);
        }

        protected override IPrincipalAdaptor GetUser(string userId, bool includeGroupMemberships)
        {
            IPrincipalAdaptor principalAdaptor = null;

            // Ids in directory-object format are resolved only through the graph client and are
            // never searched among the site users.
            if (AzureADObjectAdaptor.IsValidIdFormat(userId))
            {
                try
                {
                    var directoryObjectData = _graphClient.SearchDirectoryObjectFromAzureAD(userId, false, false, false);
                    principalAdaptor = new AzureADObjectAdaptor(directoryObjectData.DirectoryObject, false, null);
                }
                catch (GraphException exception)
                {
                    throw GraphExceptionConverter.ConvertException(exception);
                }
            }
            else
            {
                var web = this._sharePointOnlineClient.Web;

                var user = SearchFromSiteUsers(userId, web, includeGroupMemberships);

                if (user == null)
                {
                    throw new NotFoundException("Could not find user with id: " + userId);
                }

                // The adaptor is built without a directory getter. The AAD object id mapping is
                // recorded on the next line instead.
                principalAdaptor = new AzureADAwareOnlinePrincipalAdaptor(user, this._sharePointOnlineClient.SiteId.ToString(), null);

                this._sharePointOnlineClient.AddAadObjectId(user.Id, user.AadObjectId?.NameId);
            }

            return principalAdaptor;
        }

        // principal has been loaded from SharePoint site
        private IPrincipalAdaptor GetDomainGroupPrincipal(Principal principal, bool includeMembers)
        {
            if (principal == null) throw new ArgumentNullException(nameof(principal));

            // Domain groups related logins start with:
            //    - "c:0t.c|tenant|" for security groups
            //    - "c:0o.c|federateddirectoryclaimprovider|" for Microsoft 365 Groups
            if (principal.LoginName.StartsWith("c:0t.c|tenant|")
                || principal.LoginName.StartsWith("c:0o.c|federateddirectoryclaimprovider|"))
            {
                // For the login "c:0o.c|federateddirectoryclaimprovider|<guid>_o" the parts are
                // ["<guid>", "o"], which marks an owner group. Without the "_o" suffix there is
                // one part, and the group's members are used.
                var parts = principal.LoginName.Split('|').Last().Split('_');
                var isOwnerGroup = Guid.TryParse(parts[0], out var id)
                    && parts.Count() == 2
                    && parts[1] == "o";

                var directoryObjectData = _graphClient.SearchDirectoryObjectFromAzureAD(id.ToString(), includeMembers && isOwnerGroup, includeMembers && !isOwnerGroup, false);
                // users is null when members were not requested, and only the owner or member list
                // matching isOwnerGroup is passed on.
                var users = includeMembers
                    ? isOwnerGroup ? directoryObjectData.Owners : directoryObjectData.Members
                    : null;
                return new AzureADObjectAdaptor(directoryObjectData.DirectoryObject, isOwnerGroup, users);
            }
            else
            {
                // Logins that are not domain groups never reach the graph client.
                return new AzureADAwareOnlinePrincipalAdaptor(principal, this._sharePointOnlineClient.SiteId.ToString(), null);
            }
        }

        /// <summary>
        /// Walks the members depth-first and adds every nested domain group once. Because of the Id
        /// check before each fetch, a group that contains itself, directly or through others, is
        /// neither fetched twice nor recursed into forever.
        /// </summary>
        private void CollectNestedDomainGroups(IPrincipalAdaptor domainGroup, List<IPrincipalAdaptor> domainGroups)
        {
            if (domainGroup == null) throw new ArgumentNullException(nameof(domainGroup));
            foreach (var member in domainGroup.Members)
            {
                if (member.IsDomainGroup && !domainGroups.Any(g => g.Id == member.Id))
                {
                    // Nested groups are always fetched as member groups, never as owner groups. A
                    // null result means the directory did not find the group, and the member is
                    // skipped.
                    var directoryObjectData = _directoryObjectGetter(member.Id, false, true);
                    if (directoryObjectData == null)
                        continue;
                    var nestedDomainGroup = new AzureADObjectAdaptor(directoryObjectData.DirectoryObject, false, directoryObjectData.Members);
                    domainGroups.Add(nestedDomainGroup);
                    CollectNestedDomainGroups(nestedDomainGroup, domainGroups);
                }
            }
        }
    }
}
