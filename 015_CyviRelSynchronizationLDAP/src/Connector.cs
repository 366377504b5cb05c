/*
 * Answers directory queries for the synchronization layer: the domain list, organizational units,
 * groups, group members, and one user's mail and name. Initialize must run first, because it
 * stores the base DN and builds a SettingHelper from the plugin settings. Each query asks the
 * helper for a DirectoryEntry, and that same call stores the search filter and attribute list on
 * the helper; searchResultCollection then reads them, so the helper call must come right before
 * its search. Two kinds of search failure are retried, and callers turn a null collection returned
 * after all attempts into an ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using CyviRel.SynchronizationProviders;

namespace CyviRel.Synchronization.LDAP
{
	public class Connector
	{
		/// <summary>
		/// Base DN for searches, e.g. "dc=ex,dc=com"; empty when only the settings or a group DN
		/// are needed.
		/// </summary>
		private string domain = "";
		private SettingHelper settingHelper;
		private ISynchronizationStringDictionary PluginSettings { get; set; }

		/// <summary>
		/// Must be called before any other member, since settingHelper stays null until then and
		/// every query dereferences it.
		/// </summary>
		public void Initialize(string domain, ISynchronizationStringDictionary pluginSettings)
		{
			this.PluginSettings = pluginSettings;
			this.domain = domain;

			this.settingHelper = new SettingHelper(pluginSettings);
		}

		/// <summary>
		/// Gets a list of created domains.
		/// </summary>
		public List<string> GetDomains()
		{
			// LdapDC holds DNs separated by ';', so "dc=a,dc=com;dc=b,dc=com" gives two entries;
			// an empty setting still yields one empty string.
			var domainsAsString = this.settingHelper.LdapDC;

			List<string> domains = new List<string>();
			foreach (string ldapDC in domainsAsString.Split(';'))
			{
				domains.Add(ldapDC);
			}

			return domains;
		}

		/// <summary>
		/// Gets a list of created organizational units.
		/// </summary>
		public List<string> GetAllOU()
		{
			List<string> ous = new List<string>();
			using (var rootEntry = settingHelper.LDAPOUFilter(this.domain))
			{
				// Subtree search for the OU object class; PathSplitter reduces each result to its
				// DN.
				ous = LdapProperties(rootEntry, GroupImportMode.Recursive);
			}

			return ous;
		}

		public void GetUser(string accountName, out string email, out string fullName)
		{
			string mail = string.Empty;
			string FullName = string.Empty;

			// SetLDAPUserFilter builds a filter on the user class and the escaped account name,
			// and asks only for the mail, surname and given-name attributes.
			using (DirectoryEntry rootEntry = settingHelper.SetLDAPUserFilter(this.domain, accountName))
			{
				using (SearchResultCollection resultProperties = searchResultCollection(rootEntry, GroupImportMode.Recursive))
				{
					// Null means every attempt failed with one of the retried errors.
					if (resultProperties == null)
					{
						throw new ApplicationException(string.Format("Could not retrieve the user {0}={1}.", settingHelper.LdapUserIDValue, accountName));
					}
					else if (resultProperties.Count.Equals(1))
					{
						// Exactly one match is required, and an entry missing any of the three
						// attributes makes the [0] index throw. A given name of "Ann" and a
						// surname of "Lee" give the full name "Ann Lee".
						mail = resultProperties[0].Properties[settingHelper.LdapEmailValue][0].ToString();
						FullName = string.Format("{0} {1}", resultProperties[0].Properties[settingHelper.LdapGivenNameValue][0].ToString(), resultProperties[0].Properties[settingHelper.LdapSurnameValue][0].ToString());
					}
					else if (resultProperties.Count.Equals(0))
					{
						throw new ApplicationException(string.Format("No User found with {0}={1} at {2}.", settingHelper.LdapUserIDValue, accountName, rootEntry.Path));
					}
					else if (resultProperties.Count > 1)
					{
						throw new ApplicationException(string.Format("Found {0} accounts at with {1}={2} at {3}.", resultProperties.Count, settingHelper.LdapUserIDValue, accountName, rootEntry.Path));
					}
				}
			}

			email = mail;
			fullName = FullName;
		}

		public List<string> GetUsersOfGroup(string groupName, int maxCount, GroupImportMode importMode)
		{
			List<string> membersOfGroup = new List<string>();

			using (DirectoryEntry rootEntry = settingHelper.SetLDAPGetAllUserOfGroupFilter(groupName))
			{
				// When true, this searches below the group entry for user objects and reads each
				// one's username attribute. When false, it reads the member attribute values of
				// the group entry itself.
				if (settingHelper.LdapGroupsContainMembers)
				{
					// The body of this using statement is the if/else below, so the collection is
					// disposed once it has been read.
					using (SearchResultCollection resultProperties = searchResultCollection(rootEntry, importMode))

					if (resultProperties != null)
					{
						foreach (SearchResult sr in resultProperties)
						{
							membersOfGroup.Add(sr.Properties[settingHelper.LdapUserIDValue][0].ToString());
						}
					}
					else if (resultProperties == null)
					{
						throw new ApplicationException(string.Format("Could not retrieve the user from group {0}.", groupName));
					}
				}
				else
				{
					foreach (var m in rootEntry.Properties[settingHelper.LdapGroupsContainMembersAttribute])
					{
						// A value containing '=' is taken as a DN and reduced to the value of its
						// first part: "uid=jdoe,ou=People,dc=ex" gives "jdoe". Other values are
						// kept as is.
						if (m.ToString().FirstOrDefault(c => c == '=') == '=')
						{
							membersOfGroup.Add(m.ToString().Split(',').FirstOrDefault().Split('=').Skip(1).FirstOrDefault());
						}
						else
						{
							membersOfGroup.Add(m.ToString());
						}
					}
				}

				// A maxCount of 0 means no limit. Otherwise going over it throws instead of
				// truncating, e.g. 51 members with maxCount 50.
				if (maxCount != 0 && membersOfGroup.Count > maxCount)
				{
					throw new ApplicationException(string.Format("The group contains more than {0} members.", maxCount));
				}
			}
			return membersOfGroup;
		}

		public List<string> GetAllGroups(int maxCount, out bool maxGroupCountExceeded)
		{
			List<string> ldapGroups = new List<string>();
			maxGroupCountExceeded = false;

			using (DirectoryEntry rootEntry = settingHelper.SetLDAPGetAllGroupFilter(this.domain))
			{
				ldapGroups = LdapProperties(rootEntry, GroupImportMode.Recursive);
				// Unlike GetUsersOfGroup, this does not throw and returns the full list. A
				// maxCount of 0 is not unlimited here, so a single group sets the flag.
				if (ldapGroups.Count > maxCount)
					maxGroupCountExceeded = true;
			}

			return ldapGroups;
		}

		private SearchResultCollection searchResultCollection(DirectoryEntry rootEntry, GroupImportMode importMode)
		{
			SearchResultCollection searchResultsGetAll = null;
			// Each attempt builds a new searcher from the filter and properties currently stored
			// on settingHelper. There is no wait between attempts, and a count of zero or less
			// skips the loop and returns null.
			for (int loginAttempt = 0; loginAttempt < this.settingHelper.MaxLoginAttempts; loginAttempt++)
			{
				try
				{
					DirectorySearcher dirSearcher = new DirectorySearcher(rootEntry);
					dirSearcher.Filter = this.settingHelper.LDAPFilter;
					dirSearcher.PropertiesToLoad.AddRange(this.settingHelper.LDAPProperties);
					// Import modes other than these two keep the searcher's default scope.
					if (importMode.Equals(GroupImportMode.Recursive))
						dirSearcher.SearchScope = SearchScope.Subtree;
					else if (importMode.Equals(GroupImportMode.Children))
						dirSearcher.SearchScope = SearchScope.OneLevel;
					dirSearcher.SizeLimit = this.settingHelper.MaximumSizeLimit;
					dirSearcher.PageSize = this.settingHelper.MaximumPageSize;
					// The server time limit takes the wait setting as milliseconds, so 5000 gives
					// five seconds.
					dirSearcher.ServerTimeLimit = new TimeSpan(0, 0, 0, 0, this.settingHelper.WaitBetweenLoginAttemptsInMilliseconds);
					dirSearcher.ClientTimeout = new TimeSpan(0, 10, 0);
					searchResultsGetAll = dirSearcher.FindAll();
					break;
				}
				catch (Exception ex)
				{
					// Matching is on the exact message text, including the trailing CRLF. Those
					// two messages are swallowed and the next attempt runs; a wrong-password
					// message becomes an ApplicationException, and anything else is rethrown.
					if (!ex.Message.Equals("The server is not operational.\r\n") && !ex.Message.Equals("There is no such object on the server.\r\n"))
					{
						if (ex.Message.Equals("The user name or password is incorrect.\r\n"))
						{
							throw new ApplicationException("The user name or password is incorrect.\r\n");
						}
						throw ex;
					}
				}
			}
			return searchResultsGetAll;
		}
		/// <summary>
		/// Runs the search and returns, for each result, the value of the configured path attribute
		/// cut after its last '/'.
		/// </summary>
		private List<string> LdapProperties(DirectoryEntry rootEntry, GroupImportMode groupImportMode)
		{
			List<string> resultProperties = new List<string>();
			try
			{
				using (var searchResultCollection = this.searchResultCollection(rootEntry, groupImportMode))
				if (searchResultCollection != null)
				{
					foreach (SearchResult sr in searchResultCollection)
					{
						resultProperties.Add(PathSplitter(sr.Properties[settingHelper.LdapPathValue][0].ToString()));
					}
				}
				else if (searchResultCollection == null)
				{
					throw new ApplicationException(string.Format("Could not retrieve ldap properties from path {0}.", rootEntry.Path));
				}
			}
			catch (Exception e)
			{
				throw e;
			}

			return resultProperties;
		}

		private string PathSplitter(string pathToSplit)
		{
			string[] split = pathToSplit.Split('/');
			return split[split.Length - 1];
		}
	}
}
