/*
 * Reads users, groups and verified domains from an Azure AD tenant through the Graph client,
 * blocking on each asynchronous call with .Result. The client is created once in the constructor
 * and shared by every query. Two helpers walk paged results page by page: one collects groups into
 * a list with an optional cap, the other lazily yields directory objects. GetUsersOfGroup first
 * resolves a group by exact display name through GetGroup, then expands its members, following
 * nested groups when recursive import is chosen. Lookups that match no object, or more than one,
 * throw ObjectNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;
using CyviRel.SynchronizationProviders;
using MSASPlugin = CyviRel.Synchronization.AzureAD;

namespace CyviRel.Synchronization.AzureAD
{
    using AzureAD = Microsoft.Azure.ActiveDirectory.GraphClient;

    internal class AzureADGraphAPIConnector
    {
        /// <summary>
        /// Built once by the constructor; every query in this class goes through this client.
        /// </summary>
        private AzureAD.ActiveDirectoryClient activeDirectoryClient;

        public AzureADGraphAPIConnector(CyviRel.Synchronization.AzureAD.AuthenticationHelper authenticationHelper)
        {
            this.activeDirectoryClient = authenticationHelper.GetActiveDirectoryClientAsApplication();
        }

        /// <summary>
        /// Iterates the groups from a paged collection.
        /// </summary>
        /// <param name="pagedCollection">The paged collection.</param>
        /// <param name="maxCount">The maximum number of groups to iterate.</param>
        /// <param name="maxGroupCountExceeded">if set to <c>true</c> [max group count exceeded].</param>
        /// <returns></returns>
        private List<AzureAD.Group> IteratePagedCollectionOfGroups(IPagedCollection<AzureAD.IGroup>
            pagedCollection, int maxCount, out bool maxGroupCountExceeded)
        {
            List<AzureAD.Group> returnList = new List<Group>();
            maxGroupCountExceeded = false;
            bool morePagesAvailable = true;

            // A null collection yields an empty list, and the flag stays false.
            while (pagedCollection != null && morePagesAvailable && !maxGroupCountExceeded)
            {
                foreach (AzureAD.IGroup group in pagedCollection.CurrentPage.ToList())
                {
                    // A maxCount of 0 means no cap. The flag is set only when one more group
                    // exists after maxCount have been taken: with maxCount 2 and a page [a, b, c],
                    // the result is [a, b] with the flag true, while exactly two groups in total
                    // leave it false.
                    if (maxCount != 0 && returnList.Count >= maxCount)
                    {
                        maxGroupCountExceeded = true;
                        break;
                    }
                    AzureAD.Group azureADGroup = group as AzureAD.Group;
                    returnList.Add(azureADGroup);
                }
                if (maxGroupCountExceeded)
                    break;
                // Because of the break above, no further page is requested once the cap is hit.
                morePagesAvailable = pagedCollection.MorePagesAvailable;
                if (morePagesAvailable)
                    pagedCollection = pagedCollection.GetNextPageAsync().Result;
            }
            return returnList;
        }

        /// <summary>
        /// Iterates the paged collection.
        /// </summary>
        /// <param name="pagedCollection">The paged collection.</param>
        /// <returns></returns>
        private IEnumerable<IDirectoryObject> IteratePagedCollection(IPagedCollection<IDirectoryObject>
            pagedCollection)
        {
            bool morePagesAvailable = true;
            // This is lazy, so each following page is requested only when the caller enumerates
            // past the current one, and stopping early avoids further Graph calls.
            while (pagedCollection != null && morePagesAvailable)
            {
                foreach (AzureAD.IDirectoryObject user in pagedCollection.CurrentPage)
                {
                    yield return user;
                }
                morePagesAvailable = pagedCollection.MorePagesAvailable;
                if (morePagesAvailable)
                    pagedCollection = pagedCollection.GetNextPageAsync().Result;
            }
            yield break;
        }

        /// <summary>
        /// Gets the domains.
        /// </summary>
        /// <returns></returns>
        public List<VerifiedDomain> GetDomains()
        {
            // Only the first page of tenant details is read; GetVerifiedDomains flattens the
            // verified domains of every tenant detail on that page into one list.
            return GetVerifiedDomains(activeDirectoryClient.TenantDetails.ExecuteAsync().Result.CurrentPage.ToList());
        }

        /// <summary>
        /// Gets the verified domains.
        /// </summary>
        /// <param name="tenantDetailCollection">The tenant detail collection.</param>
        /// <returns></returns>
        private static List<VerifiedDomain> GetVerifiedDomains(List<ITenantDetail> tenantDetailCollection)
        {
            List<VerifiedDomain> verifiedDomainList = new List<VerifiedDomain>();
            foreach (ITenantDetail tenantDetail in tenantDetailCollection)
            {
                foreach (var verifiedDomain in tenantDetail.VerifiedDomains)
                {
                    verifiedDomainList.Add(verifiedDomain);
                }
            }
            return verifiedDomainList;
        }

        /// <summary>
        /// Gets the user.
        /// </summary>
        /// <param name="userPrincipalName">Name of the user principal.</param>
        /// <returns></returns>
        public AzureAD.User GetUser(string userPrincipalName)
        {
            List<IUser> users;
            // The equality filter runs on the server, and only the first page of results is read
            // here.
            users = activeDirectoryClient.Users.Where(user => user.UserPrincipalName.Equals
                (userPrincipalName)).ExecuteAsync().Result.CurrentPage.ToList();
            if (users == null || users.Count == 0)
            {
                throw new ObjectNotFoundException
                    ("The user '" + userPrincipalName + "' was not found.");
            }

            // An ambiguous name is reported with the same exception type as a missing one, so
            // callers cannot tell the two apart by type.
            if (users.Count > 1)
            {
                throw new ObjectNotFoundException("More than one user with the name '"
                    + userPrincipalName + "' was returned.");
            }

            return users.First() as AzureAD.User;
        }

        /// <summary>
        /// Gets the users of group.
        /// </summary>
        /// <param name="groupName">Name of the group.</param>
        /// <param name="maxCount">The maximum count.</param>
        /// <param name="importMode">The group import mode</param>
        public List<AzureAD.User> GetUsersOfGroup(string groupName, int maxCount, GroupImportMode importMode)
        {
            // Throws through GetGroup if the name matches no group or several.
            AzureAD.Group group = GetGroup(groupName);
            // Groups still waiting to be expanded; using a stack makes the traversal depth-first.
            Stack<AzureAD.Group> groupsStack = new Stack<Group>();
            groupsStack.Push(group);
            Dictionary<string, AzureAD.Group> dictionaryOfGroupsVisited = null;
            // The visited set exists only in recursive mode and also acts as the switch: when it
            // is null, nested groups among the members are skipped. Seeding it with the root stops
            // a nested group that contains the root from expanding the root again.
            if (importMode == GroupImportMode.ImportGroupsRecursively)
            {
                dictionaryOfGroupsVisited = new Dictionary<string, AzureAD.Group>();
                dictionaryOfGroupsVisited.Add(group.ObjectId, group);
            }
            // Keyed by UserPrincipalName, so a user reached through several nested groups is
            // counted once.
            Dictionary<string, AzureAD.User> dictionaryOfUsers = new Dictionary<string, AzureAD.User>();
            do
            {
                // The group is used through its fetcher interface so that its Members collection
                // can be requested.
                AzureAD.IGroupFetcher stackGroup = groupsStack.Pop();
                var members = stackGroup.Members.ExecuteAsync().Result;

                foreach (AzureAD.IDirectoryObject iDirectoryObject in IteratePagedCollection(members))
                {
                    if (iDirectoryObject is AzureAD.User)
                    {
                        AzureAD.User user = (AzureAD.User)iDirectoryObject;
                        if (!dictionaryOfUsers.ContainsKey(user.UserPrincipalName))
                        {
                            dictionaryOfUsers.Add(user.UserPrincipalName, user);
                        }
                    }
                    else
                    {
                        if (dictionaryOfGroupsVisited != null)
                        {
                            // If this is nested group, we need to check its members
                            if (iDirectoryObject is AzureAD.Group)
                            {
                                AzureAD.Group nestedGroup = (AzureAD.Group)(iDirectoryObject);
                                if (!dictionaryOfGroupsVisited.ContainsKey(nestedGroup.ObjectId))
                                {
                                    dictionaryOfGroupsVisited.Add(nestedGroup.ObjectId, nestedGroup);
                                    groupsStack.Push(nestedGroup);
                                }
                            }
                        }
                    }
                }
                // The check runs after each group is fully expanded, so it fires only once the
                // limit is already passed: with maxCount 100, 100 distinct users pass and 101
                // throw. A maxCount of 0 disables it.
                if (maxCount != 0 && dictionaryOfUsers.Count > maxCount)
                    throw new ApplicationException(string.Format("The group contains more than {0} members.", maxCount));
            } while (groupsStack.Count > 0);

            return dictionaryOfUsers.Values.ToList();
        }

        /// <summary>
        /// Gets the group.
        /// </summary>
        /// <param name="groupName">Name of the group.</param>
        /// <returns></returns>
        public AzureAD.Group GetGroup(string groupName)
        {
            // The server filter is a prefix match, and every page of it is collected, because cap
            // 0 below means no limit.
            IPagedCollection<AzureAD.IGroup> pagedGroups = activeDirectoryClient.Groups.Where(group => group.DisplayName.StartsWith(groupName)).ExecuteAsync().Result;
            bool maxGroupCountExceeded;
            List<AzureAD.IGroup> groups = IteratePagedCollectionOfGroups(pagedGroups, 0, out maxGroupCountExceeded).Cast<AzureAD.IGroup>().ToList();

            //AAD API returns even the partial match groups e.g. 'test' and 'test1' for group name 'test', therefore remove unnecessary groups
            for (int i = groups.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so that removing an entry does not shift the entries not
                // yet checked. Only the group's display name is trimmed, and the comparison is
                // ordinal and case-sensitive.
                if (!groupName.Equals(groups[i].DisplayName.Trim()))
                {
                    groups.Remove(groups[i]);
                }
            }

            if (groups == null || groups.Count == 0)
            {
                throw new ObjectNotFoundException
                    ("The group '" + groupName + "' was not found.");
            }

            if (groups.Count > 1)
            {
                throw new ObjectNotFoundException("More than one group with the name '"
                    + groupName + "' was returned.");
            }

            return groups.First() as AzureAD.Group;
        }

        /// <summary>
        /// Gets the all groups.
        /// </summary>
        /// <param name="maxCount">The maximum count.</param>
        /// <param name="maxGroupCountExceeded">if set to <c>true</c> [max group count exceeded].</param>
        /// <returns></returns>
        public List<AzureAD.Group> GetAllGroups(int maxCount, out bool maxGroupCountExceeded)
        {
            // Sorting by display name on the server means the groups kept under maxCount are the
            // first ones in that order.
            IPagedCollection<AzureAD.IGroup> groups = activeDirectoryClient.Groups.OrderBy(group => group.DisplayName).ExecuteAsync().Result;
            return IteratePagedCollectionOfGroups(groups, maxCount, out maxGroupCountExceeded);
        }
    }
}
