/*
 * Wraps Microsoft Graph calls for verified domains, a single user, a single group, all groups and
 * group members, adding paging and a per-request timeout. Each request is raced against a
 * Task.Delay of RequestTimeout that shares the request's cancellation token. Whichever finishes
 * first, the source is cancelled, which ends the leftover delay or requests cancellation of the
 * unfinished Graph call, and a TimeoutException is thrown if the delay won. The list methods
 * follow NextPageRequest until it is null and hand each page to a private collector. Nested group
 * members are gathered recursively, with shared dictionaries of collected users and handled groups
 * and a running count checked against maxCount.
 */
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using QueryOption = Microsoft.Graph.QueryOption;

namespace CyviRel.Synchronization.AzureAD
{
	internal class MicrosoftGraphAPIConnector
	{
		/// <summary>
		/// Obtained once in the constructor and used by every request in this class.
		/// </summary>
		GraphServiceClient GraphServiceClient;
		/// <summary>
		/// Select lists and filter templates; each {0} is filled by String.Format after the value's
		/// single quotes have been doubled.
		/// </summary>
		const string DomainSelectParameters = "Id,IsVerified";
		const string GroupSelectParameters = "Id,DisplayName";
		/// <summary>
		/// startswith is a prefix match, so GetGroupAsync must still pick out exact names itself.
		/// </summary>
		const string GroupFilterParameters = "startswith(DisplayName,'{0}')";
		const string MemberSelectParameters = "id,displayName,userPrincipalName,Mail,otherMails,additionalData";
		const string UserSelectParameters = "Id,DisplayName,UserPrincipalName,Mail,otherMails,AdditionalData";
		const string UserFilterParameters = "UserPrincipalName eq '{0}'";

		/// <summary>
		/// Held as a string because it is only ever sent as the $top query value.
		/// </summary>
		string PageSize { get; set; }

		// Configurable timeout for Graph API requests. Default = 10 minutes.
		TimeSpan RequestTimeout { get; set; } = TimeSpan.FromMinutes(10);

		/// <summary>
		/// Blocks on the asynchronous client creation with .Result, so the client is ready before
		/// any method runs. If the setting is missing or not an integer, the 10-minute default
		/// stays; "30" gives 30 minutes.
		/// </summary>
		public MicrosoftGraphAPIConnector(AuthenticationHelper authenticationHelper, CyviRel.SynchronizationProviders.ISynchronizationStringDictionary pluginSettings)
		{
			PageSize = Convert.ToString(authenticationHelper.MicrosoftGraphAPIPageSize);
			GraphServiceClient = authenticationHelper.GetGraphServiceClientAsync().Result;

			// Apply configured timeout if present
			if (pluginSettings.Contains("MicrosoftGraphAPIRequestTimeoutMinutes"))
			{
				int timeoutMinutes;
				if (int.TryParse(pluginSettings["MicrosoftGraphAPIRequestTimeoutMinutes"], out timeoutMinutes))
				{
					RequestTimeout = TimeSpan.FromMinutes(timeoutMinutes);
				}
			}
		}

		/// <summary>
		/// Formatted with TotalMinutes, so the default reads "No response from Microsoft Graph in
		/// 10 minutes."
		/// </summary>
		const string RequestTimeoutMessage = "No response from Microsoft Graph in {0} minutes.";
		/// <summary>
		/// Returns only verified domains from all pages. No $top is sent, so the service picks the
		/// page size.
		/// </summary>
		public async Task<List<Microsoft.Graph.Domain>> GetDomainsAsync()
		{
			List<Microsoft.Graph.Domain> collectedDomains = new List<Microsoft.Graph.Domain>();

			IGraphServiceDomainsCollectionPage domainsPage = null;
			List<QueryOption> queryOptions = new List<QueryOption>
			{ new QueryOption("$select", DomainSelectParameters) };
			using (CancellationTokenSource tokenSource = new CancellationTokenSource())
			{
				CancellationToken cancellationToken = tokenSource.Token;
				// Get the first page
				Task<IGraphServiceDomainsCollectionPage> domainsPageTask = GraphServiceClient.Domains.Request(queryOptions).GetAsync(cancellationToken);
				// The delay uses the same token, so the Cancel call below also ends a delay that
				// lost the race instead of leaving it running for the full timeout.
				Task timeoutTask = Task.Delay(RequestTimeout, cancellationToken);

				Task firstCompletedTask = await Task.WhenAny(domainsPageTask, timeoutTask);
				// Cancelled before the check so that, when the delay wins, the still-running Graph
				// request gets the cancellation too.
				tokenSource.Cancel();
				if (firstCompletedTask != domainsPageTask)
				{
					throw new TimeoutException(String.Format(RequestTimeoutMessage, RequestTimeout.TotalMinutes));
				}

				// The task has already finished; await yields its page or rethrows its own
				// exception without an AggregateException wrapper.
				domainsPage = await domainsPageTask;
				CollectVerifiedDomains(domainsPage, collectedDomains);
			}
			// Loop through all pages
			while (domainsPage != null && domainsPage.NextPageRequest != null)
			{
				// Every page gets a fresh source, because the previous one has already been
				// cancelled.
				using (CancellationTokenSource tokenSource = new CancellationTokenSource())
				{
					CancellationToken cancellationToken = tokenSource.Token;
					// Get next page
					Task<IGraphServiceDomainsCollectionPage> domainsPageTask = domainsPage.NextPageRequest.GetAsync(cancellationToken);
					Task timeoutTask = Task.Delay(RequestTimeout, cancellationToken);

					Task firstCompletedTask = await Task.WhenAny(domainsPageTask, timeoutTask);
					tokenSource.Cancel();
					if (firstCompletedTask != domainsPageTask)
					{
						throw new TimeoutException(String.Format(RequestTimeoutMessage, RequestTimeout.TotalMinutes));
					}

					domainsPage = await domainsPageTask;
					CollectVerifiedDomains(domainsPage, collectedDomains);
				}
			}

			return collectedDomains;
		}

		/// <summary>
		/// Finds exactly one user by an equality filter on UserPrincipalName and throws when the
		/// page holds no user or more than one. The error messages show the name after quote
		/// doubling.
		/// </summary>
		public async Task<User> GetUserAsync(string userPrincipalName)
		{
			using (CancellationTokenSource tokenSource = new CancellationTokenSource())
			{
				CancellationToken cancellationToken = tokenSource.Token;
				// Escape ' characters
				if (userPrincipalName.Contains("'"))
				{
					// OData string literals escape a single quote by doubling it, so "o'neil"
					// becomes "o''neil".
					userPrincipalName = userPrincipalName.Replace("'", "''");
				}
				List<QueryOption> queryOptions = new List<QueryOption>()
			{
				new QueryOption("$top", PageSize),
				new QueryOption("$select", UserSelectParameters),
				new QueryOption("$filter", String.Format(UserFilterParameters, HttpUtility.UrlEncode(userPrincipalName)))
			};
				Task<IGraphServiceUsersCollectionPage> usersPageTask = GraphServiceClient.Users.Request(queryOptions).GetAsync(cancellationToken);
				Task timeoutTask = Task.Delay(RequestTimeout, cancellationToken);

				Task firstCompletedTask = await Task.WhenAny(usersPageTask, timeoutTask);
				tokenSource.Cancel();
				if (firstCompletedTask != usersPageTask)
				{
					throw new TimeoutException(String.Format(RequestTimeoutMessage, RequestTimeout.TotalMinutes));
				}

				IGraphServiceUsersCollectionPage usersPage = await usersPageTask;
				// Count is the number of users on this first page.
				if (usersPage == null || usersPage.Count == 0)
				{
					throw new Exception("The user '" + userPrincipalName + "' was not found.");
				}
				else if (usersPage.Count > 1)
				{
					throw new Exception("More than one user with the name '" + userPrincipalName + "' was returned.");
				}

				return usersPage.First();
			}
		}

		/// <summary>
		/// The group name must resolve to exactly one group first, otherwise GetGroupAsync throws.
		/// Users are keyed by Id, so someone found in several nested groups is returned once.
		/// </summary>
		public async Task<List<User>> GetUsersOfGroupAsync(string groupName, int maxCount, CyviRel.SynchronizationProviders.GroupImportMode importMode)
		{
			Group group = await GetGroupAsync(groupName);

			Dictionary<string, User> collectedUsersById = new Dictionary<string, User>();
			Dictionary<string, Group> handledGroupsById = new Dictionary<string, Group>();

			// Any other import mode reads only the group's direct members.
			bool includeNestedGroups = importMode == CyviRel.SynchronizationProviders.GroupImportMode.IncludeNestedGroups;

			await CollectUsersRecursivelyAsync(group, collectedUsersById, handledGroupsById, 0, maxCount, includeNestedGroups);

			return collectedUsersById.Values.ToList();
		}

		/// <summary>
		/// The server filter matches by prefix, so names are compared locally against the trimmed
		/// DisplayName using the default case-sensitive ordinal Equals. Searching "Sales" may
		/// return "Sales" and "Sales EU", and only "Sales" is kept. Throws unless exactly one match
		/// is found across all pages.
		/// </summary>
		public async Task<Group> GetGroupAsync(string groupName)
		{
			using (CancellationTokenSource tokenSource = new CancellationTokenSource())
			{
				CancellationToken cancellationToken = tokenSource.Token;

				// Escape ' characters
				string groupNameToSearch = groupName;
				// The escaped copy goes only into the filter, while the original groupName is used
				// for comparisons and error messages.
				if (groupName.Contains("'"))
				{
					groupNameToSearch = groupName.Replace("'", "''");
				}
				List<QueryOption> queryOptions = new List<QueryOption>()
			{
				new QueryOption("$top", PageSize),
				new QueryOption("$select", GroupSelectParameters),
				new QueryOption("$filter", String.Format(GroupFilterParameters, Uri.EscapeDataString(groupNameToSearch)))
			};
				Task<IGraphServiceGroupsCollectionPage> groupsPageTask = GraphServiceClient.Groups.Request(queryOptions).GetAsync(cancellationToken);
				Task timeoutTask = Task.Delay(RequestTimeout, cancellationToken);

				Task firstCompletedTask = await Task.WhenAny(groupsPageTask, timeoutTask);
				tokenSource.Cancel();
				if (firstCompletedTask != groupsPageTask)
				{
					throw new TimeoutException(String.Format(RequestTimeoutMessage, RequestTimeout.TotalMinutes));
				}

				IGraphServiceGroupsCollectionPage groupsPage = await groupsPageTask;

				// Walks backwards so that Remove does not shift entries that are still to be
				// checked. Later pages of startswith matches are read after this loop.
				for (int i = groupsPage.Count - 1; i >= 0; i--)
				{
					// startswith returns all that start with the string so strip out the rest
					if (!groupName.Equals(groupsPage[i].DisplayName.Trim()))
					{
						groupsPage.Remove(groupsPage[i]);
					}
				}

				// Copies the first page's matches before groupsPage is replaced by later pages.
				List<Group> matchingGroups = new List<Group>(groupsPage);
				while (groupsPage != null && groupsPage.NextPageRequest != null)
				{
					// A separate source per page, because a cancelled source cannot be reused.
					using (CancellationTokenSource pageTokenSource = new CancellationTokenSource())
					{
						Task<IGraphServiceGroupsCollectionPage> nextPageTask = groupsPage.NextPageRequest.GetAsync(pageTokenSource.Token);
						Task nextTimeoutTask = Task.Delay(RequestTimeout, pageTokenSource.Token);

						Task nextCompletedTask = await Task.WhenAny(nextPageTask, nextTimeoutTask);
						pageTokenSource.Cancel();
						if (nextCompletedTask != nextPageTask)
						{
							throw new TimeoutException(String.Format(RequestTimeoutMessage, RequestTimeout.TotalMinutes));
						}

						groupsPage = await nextPageTask;
					}
					if (groupsPage != null)
					{
						foreach (Group pageGroup in groupsPage)
						{
							if (groupName.Equals(pageGroup.DisplayName.Trim()))
							{
								matchingGroups.Add(pageGroup);
							}
						}
					}
				}

				// Exact matches from all pages are checked here.
				if (matchingGroups.Count == 0)
				{
					// Reached when no group on any page matched the name exactly, including when
					// the service returned nothing.
					throw new Exception("The group '" + groupName + "' was not found.");
				}
				else if (matchingGroups.Count > 1)
				{
					throw new Exception("More than one group with the name '" + groupName + "' was returned.");
				}

				return matchingGroups.First();
			}
		}

		/// <summary>
		/// Gathers groups in service order up to maxCount, where 0 means no limit. The flag reports
		/// that at least one more group existed beyond the limit, and paging stops once it is set.
		/// </summary>
		public async Task<(List<Group> groups, bool maxGroupCountExceeded)> GetAllGroupsAsync(int maxCount)
		{
			bool maxGroupCountExceeded = false;
			List<Group> groups = new List<Group>();

			IGraphServiceGroupsCollectionPage groupsPage = null;
			List<QueryOption> queryOptions = new List<QueryOption>()
			{
				new QueryOption("$top", PageSize),
				new QueryOption("$select", GroupSelectParameters)
			};
			using (CancellationTokenSource tokenSource = new CancellationTokenSource())
			{
				CancellationToken cancellationToken = tokenSource.Token;
				// Get the first page
				Task<IGraphServiceGroupsCollectionPage> groupsPageTask = GraphServiceClient.Groups.Request(queryOptions).GetAsync(cancellationToken);
				Task timeoutTask = Task.Delay(RequestTimeout, cancellationToken);

				Task firstCompletedTask = await Task.WhenAny(groupsPageTask, timeoutTask);
				tokenSource.Cancel();
				if (firstCompletedTask != groupsPageTask)
				{
					throw new TimeoutException(String.Format(RequestTimeoutMessage, RequestTimeout.TotalMinutes));
				}

				groupsPage = await groupsPageTask;
				// The out parameter is reassigned on every page, so the flag reflects the latest
				// page only.
				CollectGroupsFromPage(groups, groupsPage, maxCount, out maxGroupCountExceeded);
			}

			// Loop through pages until we reach the max group count or the last page.
			while (!maxGroupCountExceeded && groupsPage != null && groupsPage.NextPageRequest != null)
			{
				using (CancellationTokenSource tokenSource = new CancellationTokenSource())
				{
					CancellationToken cancellationToken = tokenSource.Token;
					// Get next page
					Task<IGraphServiceGroupsCollectionPage> groupsPageTask = groupsPage.NextPageRequest.GetAsync(cancellationToken);
					Task timeoutTask = Task.Delay(RequestTimeout, cancellationToken);

					Task firstCompletedTask = await Task.WhenAny(groupsPageTask, timeoutTask);
					tokenSource.Cancel();
					if (firstCompletedTask != groupsPageTask)
					{
						throw new TimeoutException(String.Format(RequestTimeoutMessage, RequestTimeout.TotalMinutes));
					}

					groupsPage = await groupsPageTask;
					CollectGroupsFromPage(groups, groupsPage, maxCount, out maxGroupCountExceeded);
				}
			}

			return (groups, maxGroupCountExceeded);
		}

		/// <summary>
		/// Adds groups until the list holds maxCount and sets the flag only when a further group is
		/// met. With maxCount 3, a first page of 3 groups leaves the flag false. If a next page
		/// exists, its first group sets the flag. If none exists, the result is exactly 3 groups
		/// with no flag.
		/// </summary>
		private void CollectGroupsFromPage(List<Group> groups, IGraphServiceGroupsCollectionPage groupsPage, int maxCount, out bool maxGroupCountExceeded)
		{
			maxGroupCountExceeded = false;
			if (groupsPage != null)
			{
				foreach (Group group in groupsPage)
				{
					if (maxCount != 0)
					{
						if (groups.Count >= maxCount)
						{
							maxGroupCountExceeded = true;
							break;
						}
					}

					groups.Add(group);
				}
			}
		}
		/// <summary>
		/// Returns the running count of distinct users. Users with a null or empty Id, or already
		/// collected, are skipped and not counted. With maxCount 2, the third new user throws an
		/// ApplicationException. Unhandled groups are queued in groupsToCollect, and any other
		/// member type is ignored.
		/// </summary>
		private int CollectUsersAndGroupsFromPage(Dictionary<string, User> collectedUsersById, List<Group> groupsToCollect, IGroupMembersCollectionWithReferencesPage membersPage, Dictionary<string, Group> handledGroupsById, int count, int maxCount)
		{
			int newCount = count;
			if (membersPage != null)
			{
				foreach (DirectoryObject member in membersPage)
				{
					// Handle only users and groups (other objects are ignored)
					if (member is User)
					{
						User user = (User)member;
						if (user.Id != null && user.Id.Length > 0 && !collectedUsersById.ContainsKey(user.Id))
						{
							if (maxCount > 0 && newCount >= maxCount)
							{
								throw new ApplicationException($"The group contains more than {maxCount} members.");
							}
							collectedUsersById.Add(user.Id, user);
							newCount++;
						}
					}
					else if (member is Group)
					{
						Group group = (Group)member;
						if (group.Id != null && group.Id.Length > 0 && !handledGroupsById.ContainsKey(group.Id))
						{
							groupsToCollect.Add(group);
						}
					}
				}
			}
			return newCount;
		}

		/// <summary>
		/// Depth-first walk over members. The count is passed in and returned, so callers must use
		/// the returned value. A group already in handledGroupsById returns the count unchanged,
		/// which stops cycles and repeat visits.
		/// </summary>
		private async Task<int> CollectUsersRecursivelyAsync(Group parentGroup, Dictionary<string, User> collectedUsersById, Dictionary<string, Group> handledGroupsById, int count, int maxCount, bool collectFromSubgroups)
		{
			if (!handledGroupsById.ContainsKey(parentGroup.Id))
			{
				List<Group> subgroups = new List<Group>();

				IGroupMembersCollectionWithReferencesPage membersPage = null;
				List<QueryOption> queryOptions = new List<QueryOption>
				{
					new QueryOption("$top", PageSize),
					new QueryOption("$select", MemberSelectParameters)
				};
				using (CancellationTokenSource tokenSource = new CancellationTokenSource())
				{
					CancellationToken cancellationToken = tokenSource.Token;
					// Handle this group
					handledGroupsById.Add(parentGroup.Id, parentGroup);
					// Get the first page
					Task<IGroupMembersCollectionWithReferencesPage> membersPageTask = GraphServiceClient.Groups[parentGroup.Id].Members.Request(queryOptions).GetAsync(cancellationToken);
					Task timeoutTask = Task.Delay(RequestTimeout, cancellationToken);

					Task firstCompletedTask = await Task.WhenAny(membersPageTask, timeoutTask);
					tokenSource.Cancel();
					if (firstCompletedTask != membersPageTask)
					{
						throw new TimeoutException(String.Format(RequestTimeoutMessage, RequestTimeout.TotalMinutes));
					}

					membersPage = await membersPageTask;
					count = CollectUsersAndGroupsFromPage(collectedUsersById, subgroups, membersPage, handledGroupsById, count, maxCount);
				}
				// Loop through all pages
				while (membersPage != null && membersPage.NextPageRequest != null)
				{
					using (CancellationTokenSource tokenSource = new CancellationTokenSource())
					{
						CancellationToken cancellationToken = tokenSource.Token;
						// Get next page
						Task<IGroupMembersCollectionWithReferencesPage> membersPageTask = membersPage.NextPageRequest.GetAsync(cancellationToken);
						Task timeoutTask = Task.Delay(RequestTimeout, cancellationToken);

						Task firstCompletedTask = await Task.WhenAny(membersPageTask, timeoutTask);
						tokenSource.Cancel();
						if (firstCompletedTask != membersPageTask)
						{
							throw new TimeoutException(String.Format(RequestTimeoutMessage, RequestTimeout.TotalMinutes));
						}

						membersPage = await membersPageTask;
						count = CollectUsersAndGroupsFromPage(collectedUsersById, subgroups, membersPage, handledGroupsById, count, maxCount);
					}
				}

				// Subgroups are always queued but are only followed when nested import is
				// requested.
				if (collectFromSubgroups)
				{
					// Handle the subgroups
					foreach (Group subgroup in subgroups)
					{
						// The updated count is assigned back so the maxCount check keeps counting
						// users from earlier groups.
						count = await CollectUsersRecursivelyAsync(subgroup, collectedUsersById, handledGroupsById, count, maxCount, collectFromSubgroups);
					}
				}
			}

			return count;
		}

		/// <summary>
		/// IsVerified is a nullable bool; == true excludes both false and null.
		/// </summary>
		private void CollectVerifiedDomains(IGraphServiceDomainsCollectionPage domainsPage, List<Microsoft.Graph.Domain> collectedDomains)
		{
			if (domainsPage != null)
			{
				foreach (Microsoft.Graph.Domain domain in domainsPage)
				{
					if (domain.IsVerified == true)
					{
						collectedDomains.Add(domain);
					}
				}
			}
		}
	}
}
