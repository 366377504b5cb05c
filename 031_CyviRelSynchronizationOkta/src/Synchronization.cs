using CyviRel.SynchronizationProviders;
using Okta.Sdk;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CyviRel.Synchronization.Okta
{
    ///<summary>
    /// Okta synchronization provider class
    ///</summary>
    class Synchronization : ISynchronization
    {
        /// <summary>
        /// Default constructor specifies AssemblyResolve event handler
        /// </summary>
        public Synchronization()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        /// <summary>
        /// Get all domains
        /// </summary>
        /// <param name="pluginConfiguration">Plug-in configuration</param>
        /// <returns>List of domains</returns>
        public ISynchronizationStringList GetAllDomains(ISynchronizationStringDictionary pluginConfiguration)
        {
            // Returns the configured domains and the Okta Tenant.
            string oktaOrgUrl = pluginConfiguration.Contains("OktaTenant") ? pluginConfiguration["OktaTenant"] : "";
            // Comma-separated list; blank entries are skipped and the others trimmed.
            string configDomains = pluginConfiguration.Contains("OktaDomains") ? pluginConfiguration["OktaDomains"] : "";

            List<string> trustedDomains = new List<string>();

            foreach (string trustedDomain in configDomains.Split(',').ToList<string>())
            {
                if (!string.IsNullOrWhiteSpace(trustedDomain))
                {
                    trustedDomains.Add(trustedDomain.Trim());
                }
            }


            // Remove unnecessary https:// from the tenant url
            string oktaOrgDomain = oktaOrgUrl.Replace("https://", "");

            // Add app tenant to the domain list
            trustedDomains.Add(oktaOrgDomain);

            // Instantiate format helper
            FormatHelper formatHelper = new FormatHelper(pluginConfiguration);

            // Domain mapping is applied to the tenant entry as well as the configured domains.
            return new SynchronizationStringList(formatHelper.MapGroupDomainsFromOktaToCyviRel(trustedDomains));
        }

        /// <summary>
        /// Get organizational units
        /// </summary>
        /// <param name="pluginConfiguration">Plug-in configuration</param>
        /// <param name="domain">Domain to search from</param>
        /// <returns>List of organizational units in a domain</returns>
        public ISynchronizationStringList GetOrganizationalUnits(ISynchronizationStringDictionary pluginConfiguration, string domain)
        {
            return new SynchronizationStringList();
        }

        /// <summary>
        /// Get groups
        /// </summary>
        /// <param name="pluginConfiguration">Plug-in configuration</param>
        /// <param name="domain">Domain to search from</param>
        /// <param name="maxCount">Maximum amount of groups to be returned</param>
        /// <param name="maxGroupCountExceeded">True if exceeded</param>
        /// <returns>List of groups</returns>
        public ISynchronizationStringList GetGroups(ISynchronizationStringDictionary pluginConfiguration, string domain, int maxCount, out bool maxGroupCountExceeded)
        {
            // A configured value replaces the caller's maxCount, and an unparsable one makes it 0.
            maxCount = ConfigurationHelper.GetMaxGroupCount(pluginConfiguration, maxCount);

            string oktaDomain = pluginConfiguration.Contains("OktaTenant") ? pluginConfiguration["OktaTenant"] : "";
            // The tenant name as a domain selects native Okta and built-in groups; any other
            // domain selects application groups.
            bool oktatenantProvidedAsDomain = oktaDomain.Replace("https://", "").Equals(domain);

            // Set security protocol to TLS 1.2
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                FormatHelper formatHelper = new FormatHelper(pluginConfiguration);

                List<IGroup> oktaGroupList = new List<IGroup>();

                // Retrieve paging
                CollectionPage<IGroup> firstPage = null;

                // Okta filter expression; the value is passed as the search filter of ListGroups.
                string groupFilter = oktatenantProvidedAsDomain ? "type eq \"OKTA_GROUP\" or type eq \"BUILT_IN\"" : "type eq \"APP_GROUP\"";

                Log.WriteToApplicationLog("Retrieving groups from Okta with filter:\n\n" + groupFilter, EventLogEntryType.Information, pluginConfiguration);

                // maxCount is the page size; the first page is read below, followed by the
                // remaining pages.
                var groupPage = OktaClientHelper.GetClient(pluginConfiguration).Groups.ListGroups(null, groupFilter, null, maxCount, null);
                var pagedEnum = groupPage.GetPagedEnumerator();
                // The async enumerator is driven synchronously because the provider interface is
                // synchronous.
                Task.Run(async () =>
                {
                    if (await pagedEnum.MoveNextAsync())
                    {
                        firstPage = pagedEnum.CurrentPage;
                    }
                }).Wait();

                // Get the data of the first page
                if (firstPage != null)
                {
                    oktaGroupList = firstPage.Items.ToList();
                }

                // Read the remaining pages
                if (firstPage != null)
                {
                    Task.Run(async () =>
                    {
                        while (await pagedEnum.MoveNextAsync())
                        {
                            oktaGroupList.AddRange(pagedEnum.CurrentPage.Items);
                        }
                    }).Wait();
                }

                Log.WriteToApplicationLog(string.Format("Found {0} groups.", oktaGroupList.Count), EventLogEntryType.Information, pluginConfiguration);

                // Equal only to the exact constant "M-Files.Profile.Name"; other values name a
                // profile attribute.
                bool groupNameIsProfileAttribute = ConfigurationHelper.GetGroupNameAttributeName(pluginConfiguration).Equals(Constants.GROUP_NAME_ATTRIBUTE);

                // Save group names into list
                List<string> groupNameList = new List<string>();

                // Native groups are reported as "tenant\name", e.g. "corp.okta.com\Everyone".
                string oktaTenant = oktaDomain.Replace("https://", "");

                // Find group name (in application profile) from the group
                foreach (IGroup group in oktaGroupList)
                {
                    object groupName = null;
                    if (group.Type == GroupType.AppGroup)
                    {
                        if (groupNameIsProfileAttribute)
                        {
                            groupName = group.Profile.Name;
                        }
                        else
                        {
                            // Read the profile attributes of the group
                            IDictionary<string, object> profileAttributes = group.Profile.GetData();

                            // Try to retrieve the attribute we are looking for
                            profileAttributes.TryGetValue(ConfigurationHelper.GetGroupNameAttributeName(pluginConfiguration), out groupName);
                        }

                        // Map the domain in M-Files to Okta domain for checking (ultimately do nothing if mappings were not defined)
                        string mappedDomain = formatHelper.MapGroupDomainFromCyviRelToOkta(domain);

                        // With profile-name mode the group is always accepted and prefixed with
                        // the requested domain, overwriting the value read above.
                        if (groupNameIsProfileAttribute)
                        {
                            groupName = domain + "\\" + group.Profile.Name;
                        }
                        else if (groupName == null || !groupName.ToString().StartsWith(mappedDomain))
                        {
                            // This group is not supposed to be found as we are only looking for groups that start e.g. CORP\\ or FINANCE\\
                            // As we are using windowsDomainQualifiedName as the group identifier Okta always returns all API Services Groups, which we don't want to pick.
                            groupName = null;
                        }
                    }
                    else if (group.Type == GroupType.OktaGroup || group.Type == GroupType.BuiltIn)
                    {
                        groupName = oktaTenant + "\\" + group.Profile.Name;
                    }

                    if (groupName != null)
                    {
                        groupNameList.Add(groupName.ToString());
                    }
                }

                Log.WriteToApplicationLog(string.Format("Retrieved {0} groups before domain mapping.", groupNameList.Count), EventLogEntryType.Information, pluginConfiguration);

                // The flag is set when more than maxCount groups were found, and only the first
                // maxCount groups are returned.
                maxGroupCountExceeded = groupNameList.Count > maxCount;
                if (maxGroupCountExceeded && maxCount > 0)
                {
                    groupNameList = groupNameList.Take(maxCount).ToList();
                }

                return new SynchronizationStringList(formatHelper.MapGroupDomainsFromOktaToCyviRel(groupNameList));
            }
            catch (Exception ex)
            {
                Log.WriteToApplicationLog("Retrieving groups from Okta failed.\n\n" + ex, EventLogEntryType.Error, pluginConfiguration);
                // The original exception is logged in full; callers receive only the message and
                // the first inner message.
                throw new ApplicationException(ex.Message + (ex.InnerException?.Message?.Length > 0 ? "\n\n" + ex.InnerException?.Message : string.Empty));
            }

        }

        /// <summary>
        /// Get group members
        /// </summary>
        /// <param name="pluginConfiguration">Plug-in configuration</param>
        /// <param name="groupNameWithDomain">Group name</param>
        /// <param name="maxCount">Maximum amount of members to be returned</param>
        /// <param name="importMode">Group import mode</param>
        /// <returns>List of group members</returns>
        public ISynchronizationStringList GetGroupMembers(ISynchronizationStringDictionary pluginConfiguration, string groupNameWithDomain, int maxCount, GroupImportMode importMode)
        {
            try
            {
                Log.WriteToApplicationLog("Start getting group members for group '" + groupNameWithDomain + "'.", EventLogEntryType.Information, pluginConfiguration);

                // A configured value replaces the caller's maxCount; an unparsable one gives 0,
                // and Take(0) returns no users.
                maxCount = ConfigurationHelper.GetMaxUserCountFromGroup(pluginConfiguration, maxCount);

                string domain = "";
                string groupName = "";

                // Split the group name from the group domain
                if (groupNameWithDomain.Contains("\\"))
                {
                    // A name without a backslash leaves domain and group name empty.
                    domain = groupNameWithDomain.Split('\\')[0];
                    groupName = groupNameWithDomain.Split('\\')[1];
                }


                FormatHelper formatHelper = new FormatHelper(pluginConfiguration);
                string domainInOkta = formatHelper.MapGroupDomainFromCyviRelToOkta(domain);

                string groupNameInOkta = "";

                // Check against Okta Tenant
                string oktaDomain = pluginConfiguration.Contains("OktaTenant") ? pluginConfiguration["OktaTenant"] : "";
                // Native groups are searched by plain name, app groups by "domain\name" after
                // domain mapping.
                bool nativeOktaGroup = domain.Equals(oktaDomain.Replace("https://", ""));

                if (nativeOktaGroup)
                {
                    groupNameInOkta = groupName;
                }
                else
                {
                    groupNameInOkta = domainInOkta + "\\" + groupName;
                }

                Log.WriteToApplicationLog("Group name after domain mapping: '" + groupNameInOkta + "'.", EventLogEntryType.Information, pluginConfiguration);

                // Set security protocol to TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Find the correct group
                IGroup group = null;
                List<IGroup> foundGroups = null;

                // Get the group and its members
                try
                {
                    Task.Run(async () =>
                    {
                        // Find the group that matches full Okta Group Name
                        foundGroups = await OktaClientHelper.GetClient(pluginConfiguration).Groups.ListGroups(groupName, null, null, 10000, null).Where(x => x.Type == (nativeOktaGroup ? GroupType.OktaGroup : GroupType.AppGroup)).ToListAsync();
                    }).Wait();
                }
                catch (Exception ex)
                {
                    Log.WriteToApplicationLog(string.Format("Getting groups list filtered with '{0}' failed:\n\n{1}", groupName, ex), EventLogEntryType.Error, pluginConfiguration);
                    throw;
                }

                Log.WriteToApplicationLog("Found group '" + groupNameInOkta + "' with given search criteria.", EventLogEntryType.Information, pluginConfiguration);

                bool groupNameIsProfileAttribute = ConfigurationHelper.GetGroupNameAttributeName(pluginConfiguration).Equals(Constants.GROUP_NAME_ATTRIBUTE);

                // If more than one group was found, filter the app groups by group name
                if (foundGroups.Count > 1 && !nativeOktaGroup)
                {
                    try
                    {
                        if (groupNameIsProfileAttribute)
                        {
                            // Find the group with matching profile name
                            group = foundGroups.Where(x => x.Type == GroupType.AppGroup && x.Profile.Name.Equals(groupName)).FirstOrDefault();
                        }
                        else
                        {
                            // Find the group with matching group name attribute
                            group = foundGroups.Where(x => x.Type == GroupType.AppGroup && string.Equals(x.Profile.GetProperty<string>(ConfigurationHelper.GetGroupNameAttributeName(pluginConfiguration)), groupNameInOkta)).FirstOrDefault();
                        }

                    }
                    catch (Exception ex)
                    {
                        Log.WriteToApplicationLog(string.Format("Getting group '{0}' failed:\n\n{1}", groupNameIsProfileAttribute ? groupName : groupNameInOkta, ex), EventLogEntryType.Error, pluginConfiguration);
                        throw;
                    }
                    
                    if (group != null)
                    {
                        Log.WriteToApplicationLog("Found more than one group with same name. Filtered the group and found AppGroup '" + (groupNameIsProfileAttribute ? groupName : groupNameInOkta) + " '.", EventLogEntryType.Information, pluginConfiguration);
                    }
                    else
                    {
                        Log.WriteToApplicationLog("Found more than one group with same name. Filtered the group and no AppGroup was found with name '" + (groupNameIsProfileAttribute ? groupName : groupNameInOkta) + " '.", EventLogEntryType.Information, pluginConfiguration);
                    }
                }
                else
                {
                    group = nativeOktaGroup ? foundGroups.FirstOrDefault(x => groupName.Equals(x.Profile.Name)) : foundGroups.FirstOrDefault();

                    if (group != null)
                    {
                        Log.WriteToApplicationLog("Found group '" + (groupNameIsProfileAttribute ? groupName : groupNameInOkta) + "'.", EventLogEntryType.Information, pluginConfiguration);
                    }
                }


                if (group != null)
                {
                    Log.WriteToApplicationLog("Getting users for group '" + (groupNameIsProfileAttribute ? groupName : groupNameInOkta) + "'.", EventLogEntryType.Information, pluginConfiguration);

                    // Retrieve the users in the group
                    List<IUser> users = null;

                    try
                    {
                        Task.Run(async () =>
                        {
                            // Take limits how many members are enumerated and fetched.
                            users = await group.Users.Take(maxCount).ToListAsync();
                        }).Wait();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteToApplicationLog(string.Format("Getting users for group '{0}' failed:\n\n{1}", groupNameIsProfileAttribute ? groupName : groupNameInOkta, ex), EventLogEntryType.Error, pluginConfiguration);
                        throw;
                    }
                    

                    List<string> accountNamesInOkta = new List<string>();

                    if (users != null)
                    {
                        foreach (IUser user in users)
                        {
                            accountNamesInOkta.Add(formatHelper.UPNToDownLevel(user.Profile.Login));
                        }

                        // Map the domain in Okta to domain in M-Files (ultimately do nothing if mappings were not defined)
                        accountNamesInOkta = formatHelper.MapUserAccountDomainsFromOktaToCyviRel(accountNamesInOkta);

                        Log.WriteToApplicationLog(string.Format("Found {0} ", accountNamesInOkta.Count) + "users for group '" + (groupNameIsProfileAttribute ? groupName : groupNameInOkta) + "'.", EventLogEntryType.Information, pluginConfiguration);
                    }

                    return new SynchronizationStringList(accountNamesInOkta);
                }

                Log.WriteToApplicationLog("Group '" + groupName + "' (" + groupNameInOkta + ") was not found.", EventLogEntryType.Warning, pluginConfiguration);
                // This exception is caught below and rewrapped, so callers see it logged twice.
                throw new ApplicationException("Group '" + groupName + "' (" + groupNameInOkta + ") was not found.");
            }
            catch (Exception ex)
            {
                Log.WriteToApplicationLog("Retrieving group '" + groupNameWithDomain + "' from Okta failed.\n\n" + ex, EventLogEntryType.Error, pluginConfiguration);
                throw new ApplicationException(ex.Message + (ex.InnerException?.Message?.Length > 0 ? "\n\n" + ex.InnerException?.Message : string.Empty));
            }
        }

        /// <summary>
        /// Get account full name and email
        /// </summary>
        /// <param name="pluginConfiguration">Plug-in configuration</param>
        /// <param name="domain">Domain</param>
        /// <param name="accountName">Account name</param>
        /// <param name="email">Account email</param>
        /// <param name="fullName">Account full name</param>
        public void GetFullNameAndEmailFromDomain(ISynchronizationStringDictionary pluginConfiguration, string domain, string accountName, out string email, out string fullName)
        {
            try
            {
                // Set security protocol to TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                FormatHelper formatHelper = new FormatHelper(pluginConfiguration);

                accountName = formatHelper.MapUserAccountDomainFromCyviRelToOkta(accountName);

                List<IUser> users = null;

                Task.Run(async () =>
                {
                    var client = OktaClientHelper.GetClient(pluginConfiguration);
                    // The login is inserted into the filter without escaping; a quote in the name
                    // breaks the filter.
                    string filter = "profile.login eq \"" + formatHelper.DownLevelToUPN(accountName) + "\" ";

                    users = await client.Users.ListUsers(null, null, 10, filter, null, null, null).ToListAsync();
                }).Wait();


                // Exactly one match is required; no match or several matches return null values
                // instead of throwing.
                if (users.Count == 1)
                {
                    email = users[0].Profile.Email;
                    fullName = users[0].Profile.FirstName + " " + users[0].Profile.LastName;
                }
                else
                {
                    string failReason = (users.Count == 0) ? "The account was not found." : "Multiple account were found.";

                    Log.WriteToApplicationLog("Retrieving account details for '" + accountName + "' from Okta failed. " + failReason + "\n\n", EventLogEntryType.Error, pluginConfiguration);

                    email = null;
                    fullName = null;
                }
            }
            catch (Exception ex)
            {
                Log.WriteToApplicationLog("Retrieving account details for '" + accountName + "' from Okta failed.\n\n" + ex, EventLogEntryType.Error, pluginConfiguration);
                throw new ApplicationException(ex.Message + (ex.InnerException?.Message?.Length > 0 ? "\n\n" + ex.InnerException?.Message : string.Empty));
            }
        }

        /// <summary>
        /// Tries to process known exceptions
        /// </summary>
        /// <param name="ex">Exception</param>
        private static void ProcessKnownExceptions(Exception ex)
        {
            // Only an exact AggregateException with one inner exception is rethrown as that inner
            // exception; others return normally.
            if (ex.GetType() == typeof(AggregateException))
            {
                var aggregateException = ex as AggregateException;
                if (aggregateException.InnerExceptions.Count == 1)
                    throw aggregateException.InnerExceptions[0];
            }
        }

        /// <summary>
        /// Sets the handler for AssemblyResolve events
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">ResolveEventArgs</param>
        /// <returns>Path to the resolved assembly</returns>
        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Dependencies are looked up next to this plug-in assembly, since the host process may
            // not probe that folder.
            string folderPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // args.Name is a full assembly name; a name without a comma makes IndexOf return -1
            // and Substring throw.
            var assemblyName = args.Name.Substring(0, args.Name.IndexOf(','));
            string assemblyFile = System.IO.Path.Combine(folderPath, assemblyName + ".dll");

            if (System.IO.File.Exists(assemblyFile))
                return System.Reflection.Assembly.LoadFrom(assemblyFile);

            // Returning the executing assembly resolves requests for this plug-in itself when it
            // was loaded from another context.
            if (System.Reflection.Assembly.GetExecutingAssembly().FullName == args.Name)
                return System.Reflection.Assembly.GetExecutingAssembly();

            return null;
        }
    }
}
