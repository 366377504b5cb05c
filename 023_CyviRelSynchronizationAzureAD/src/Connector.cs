using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Synchronization.AzureAD;
using System.Security;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;
using CyviRel.SynchronizationProviders;

namespace CyviRel.Synchronization.AzureAD
{
	public class Connector
	{
		private AuthenticationHelper authenticationHelper;
		private ActiveDirectoryClient activeDirectoryClient;

		/// <summary>
		/// Settings defined for the plugin.
		/// </summary>
		private ISynchronizationStringDictionary PluginSettings { get; set; }

		public void Initialize(
			string domain,
			ISynchronizationStringDictionary pluginSettings)
		{
			this.PluginSettings = pluginSettings;
			this.authenticationHelper = new AuthenticationHelper(pluginSettings);
			// The client is created once here, so every other public method requires Initialize to
			// run first.
			this.activeDirectoryClient = authenticationHelper.GetActiveDirectoryClientAsApplication(domain);
		}

		/// <summary>
		/// Iterates the paged collection of groups.
		/// </summary>
		/// <param name="pagedCollection">The paged collection.</param>
		/// <param name="maxCount">Maximum number of groups to return</param>
		/// <param name="maxGroupCountExceeded">Set to true if maxCount is non-zero (0 specifies no limit) and the number of groups returned has reached that limit</param>
		/// <returns>List of groups.</returns>
		private List<Group> IteratePagedCollectionOfGroups(IPagedCollection<IGroup> pagedCollection, int maxCount, out bool maxGroupCountExceeded)
		{
			List<Group> results = new List<Group>();
			maxGroupCountExceeded = false;

			bool next = true;
			// If a page ends exactly at maxCount with more pages available, the next page is still
			// fetched. Its first item then sets the flag.
			while (pagedCollection != null && next && !maxGroupCountExceeded)
			{
				// We need to have this loop separately to prevent requesting next page if we already hit the maximum.
				foreach (IGroup directoryObject in pagedCollection.CurrentPage.ToList())
				{
					// The limit is checked before adding, so the flag is set only when at least
					// one more group exists beyond maxCount. With maxCount 100 and exactly 100
					// groups, all 100 are returned and the flag stays false.
					if (maxCount != 0 && results.Count >= maxCount)
					{
						maxGroupCountExceeded = true;
						break;
					}

					// Any member that is not a Group instance is added as null rather than
					// skipped.
					results.Add(directoryObject as Group);
				}

				if (maxGroupCountExceeded)
				{
					break;
				}

				next = pagedCollection.MorePagesAvailable;
				if (next)
				{
					// Blocking on Result surfaces a failed page request as an AggregateException,
					// not as the original exception.
					pagedCollection = pagedCollection.GetNextPageAsync().Result;
				}
			}

			return results;
		}


		/// <summary>
		/// Iterates over the given paged collection until all the objects are found.
		/// </summary>
		/// <param name="pagedCollection">The paged collection.</param>
		/// <returns>Directory objects found.</returns>
		private IEnumerable<IDirectoryObject> IteratePagedCollection(IPagedCollection<IDirectoryObject> pagedCollection)
		{
			bool next = true;
			while (pagedCollection != null && next)
			{
				foreach (var directoryObject in pagedCollection.CurrentPage)
				{
					yield return directoryObject;
				}

				next = pagedCollection.MorePagesAvailable;
				if (next)
				{
					pagedCollection = pagedCollection.GetNextPageAsync().Result;
				}
			}
		}

		/// <summary>
		/// Gets domains defined in the domain.
		/// </summary>
		/// <returns>List of domains</returns>
		public List<VerifiedDomain> GetDomains()
		{
			// A tenant may report several verified domains, and they are flattened in tenant
			// order.
			var tenantCollection = activeDirectoryClient.TenantDetails.ExecuteAsync().Result.CurrentPage.ToList();
			return GetVerifiedDomains(tenantCollection);
		}

		/// <summary>
		/// Gets the verified domains.
		/// </summary>
		/// <param name="tenantDetailCollection">The tenant collection.</param>
		/// <returns>List of verified domains.</returns>
		private static List<VerifiedDomain> GetVerifiedDomains(List<ITenantDetail> tenantDetailCollection)
		{
			List<VerifiedDomain> results = new List<VerifiedDomain>();
			foreach (var tenantDetail in tenantDetailCollection)
			{
				foreach (var verifiedDomain in tenantDetail.VerifiedDomains)
				{
					results.Add(verifiedDomain);
				}
			}

			return results;
		}

		/// <summary>
		/// Gets the user by using the user principal name.
		/// </summary>
		/// <param name="userPrincipalName">Name of the user.</param>
		/// <returns></returns>
		/// <exception cref="ObjectNotFoundException">The user was not found, or more than one user was found with the name.</exception>
		public User GetUser(string userPrincipalName)
		{
			// Only the first result page is read. Duplicate detection therefore rests on the count
			// within that page.
			var userCollection = activeDirectoryClient.Users.Where(user => user.UserPrincipalName.Equals(userPrincipalName)).ExecuteAsync().Result.CurrentPage.ToList();

			// An empty match and an ambiguous match both raise ObjectNotFoundException, so callers
			// cannot tell them apart by type.
			if (userCollection == null || userCollection.Count == 0)
			{
				throw new ObjectNotFoundException("The user '" + userPrincipalName + "' was not found.");
			}

			if (userCollection.Count > 1)
			{
				throw new ObjectNotFoundException("More than one user with the name '" + userPrincipalName + "' was returned.");
			}

			return userCollection.First() as User;
		}

		/// <summary>
		/// Gets the users of a group by using the display name.
		/// </summary>
		/// <param name="groupName">Name of the group.</param>
		/// <param name="maxCount">Maximum count of users to get. Set to 0 for no limit.</param>
		/// <param name="importMode">Defines how we should treat nested groups. Nested groups are traversed and their users
		/// included only when the group hierarchy is preserved (PreserveGroupHierarchy); otherwise only direct user members are returned.</param>
		/// <returns>List of users in the group.</returns>
		public List<User> GetUsersOfGroup(string groupName, int maxCount, GroupImportMode importMode)
		{
			var group = GetGroup(groupName);
			// A stack gives depth-first traversal. The order affects only which duplicate user
			// entry is kept, not the set of principal names returned.
			var groupPendingProcessing = new Stack<Group>();
			groupPendingProcessing.Push(group);
			// This stays null unless the hierarchy is preserved. The nested-group branch tests for
			// null, so member groups are then ignored and only direct users are collected.
			Dictionary<string, Group> allGroups = null;

			// If preserving the group hierarchy, we need dictionary and include the first group.
			if (importMode == GroupImportMode.PreserveGroupHierarchy)
			{
				allGroups = new Dictionary<string, Group>();
				allGroups.Add(group.ObjectId, group);
			}

			// Users found so far, keyed by user principal name.
			Dictionary<string, User> allUsers = new Dictionary<string, User>();

			do
			{
				IGroupFetcher nextGroup = groupPendingProcessing.Pop();
				foreach (var obj in IteratePagedCollection(nextGroup.Members.ExecuteAsync().Result))
				{
					// If it is a user, add it. Otherwise, if it is a group and we're processing nested groups, add it.
					if (obj is User)
					{
						var user = (User)obj;
						// Users are deduplicated by principal name, so a user reached through
						// several nested groups counts once toward maxCount.
						if (!allUsers.ContainsKey(user.UserPrincipalName))
						{
							allUsers.Add(user.UserPrincipalName, user);
						}
					}
					else if (allGroups != null && obj is Group)
					{
						var nestedGroup = (Group)obj;
						// Keying visited groups by ObjectId makes each group expand once, so
						// cycles and diamond-shaped nesting end without repeated member requests.
						if (!allGroups.ContainsKey(nestedGroup.ObjectId))
						{
							allGroups.Add(nestedGroup.ObjectId, nestedGroup);
							groupPendingProcessing.Push(nestedGroup);
						}
					}
				}

				// The limit is checked only after every member of the popped group has been read,
				// and equality passes. With maxCount 500, exactly 500 distinct users return
				// normally, while 501 throws even though no user is returned.
				if (maxCount != 0 && allUsers.Count > maxCount)
				{
					throw new ApplicationException(String.Format("The group contains more than {0} members.", maxCount));
				}
			}
			while (groupPendingProcessing.Count > 0);

			return allUsers.Values.ToList();
		}

		/// <summary>
		/// Gets the group by using the display name.
		/// </summary>
		/// <param name="groupName">Name of the group.</param>
		/// <returns></returns>
		/// <exception cref="ObjectNotFoundException">The group was not found, or more than one group was found with the name.</exception>
		public Group GetGroup(string groupName)
		{
			// The display name is compared exactly. Since display names need not be unique,
			// several matches raise an error instead of picking one.
			var groupCollection = activeDirectoryClient.Groups.Where(group => group.DisplayName.Equals(groupName)).ExecuteAsync().Result.CurrentPage.ToList();

			if (groupCollection == null || groupCollection.Count == 0)
			{
				throw new ObjectNotFoundException("The group '" + groupName + "' was not found.");
			}

			if (groupCollection.Count > 1)
			{
				throw new ObjectNotFoundException("More than one group with the name '" + groupName + "' was returned.");
			}

			return groupCollection.First() as Group;
		}

		/// <summary>
		/// Gets all groups, ordered by display name.
		/// </summary>
		/// <param name="maxCount">Maximum number of groups to return</param>
		/// <param name="maxGroupCountExceeded">Set to true if maxCount is non-zero (0 specifies no limit) and the number of groups returned has reached that limit</param>
		/// <returns>List of groups</returns>
		public List<Group> GetAllGroups(int maxCount, out bool maxGroupCountExceeded)
		{
			// Ordering by display name makes the truncated result under maxCount deterministic
			// across calls.
			var pagedCollection = activeDirectoryClient.Groups.OrderBy(group => group.DisplayName).ExecuteAsync().Result;
			return this.IteratePagedCollectionOfGroups(pagedCollection, maxCount, out maxGroupCountExceeded);
		}
		
	}
}
