using CyviRel.SynchronizationProviders;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace CyviRel.Synchronization.Okta
{
    ///<summary>
    /// Formatting helper class
    ///</summary>
    class FormatHelper
    {
        private ISynchronizationStringDictionary pluginConfiguration;

        /// <summary>
        /// Constructor captures plugin configuration
        /// </summary>
        /// <param name="pluginSettings">Plug-in configuration</param>
        public FormatHelper(ISynchronizationStringDictionary pluginSettings)
        {
            this.pluginConfiguration = pluginSettings;
        }

        /// <summary>
        /// Make UPN out of downlevel account name
        /// </summary>
        /// <param name="downLevelAccountName">Downlevel account name</param>
        /// <returns>User principal name</returns>
        public string DownLevelToUPN(string downLevelAccountName)
        {
            string userPrincipalName = "";

            if (downLevelAccountName.Contains("\\"))
            {
                // Only the first two backslash-separated parts are used, so "CORP\jdoe" becomes
                // "jdoe@CORP" and anything after a second backslash is dropped.
                userPrincipalName = downLevelAccountName.Split('\\')[1] + "@" + downLevelAccountName.Split('\\')[0];
            }
            else
            {
                userPrincipalName = downLevelAccountName;
            }

            return userPrincipalName;
        }

        /// <summary>
        /// Make DOWNLEVEL out of UPN
        /// </summary>
        /// <param name="userPrincipalName">User principal name</param>
        /// <returns>Downlevel account name</returns>
        public string UPNToDownLevel(string userPrincipalName)
        {
            string downLevelAccountName = "";

            if (userPrincipalName.Contains("@"))
            {
                downLevelAccountName = userPrincipalName.Split('@')[1] + "\\" + userPrincipalName.Split('@')[0];
            }
            else
            {
                downLevelAccountName = userPrincipalName;
            }

            return downLevelAccountName;
        }

        /// <summary>
        /// Map Okta group domains to M-Files domains
        /// </summary>
        /// <param name="domainsInOkta">Group domains in Okta</param>
        /// <returns>Group domains in M-Files</returns>
        public List<string> MapGroupDomainsFromOktaToCyviRel(List<string> domainsInOkta)
        {
            List<string> domainsInCyviRel = new List<string>();

            // With no group-level mapping text, the input list is returned itself rather than
            // copied.
            if (pluginConfiguration.Contains("OktaGroupDomainMapping") && !string.IsNullOrEmpty(pluginConfiguration["OktaGroupDomainMapping"]))
            {
                StringDictionary domainMappings = GetDomainMappings(Constants.DOMAIN_MAPPING_TYPE.OKTA_TO_CYVIREL, Constants.DOMAIN_MAPPING_LEVEL.GROUP);

                foreach (string domainInOkta in domainsInOkta)
                {
                    // Domains without a mapping entry pass through unchanged. StringDictionary
                    // lookups ignore case.
                    string domainInCyviRel = domainInOkta;

                    // Attempt to map the domain
                    if (domainMappings.ContainsKey(domainInOkta))
                    {
                        domainInCyviRel = domainMappings[domainInOkta];
                    }

                    domainsInCyviRel.Add(domainInCyviRel);
                }
            }
            else
            {
                // Add domains as they are in Okta
                domainsInCyviRel = domainsInOkta;
            }

            return domainsInCyviRel;
        }

        /// <summary>
        /// Map Okta group domain from M-Files
        /// </summary>
        /// <param name="domainInCyviRel">Group domain in M-Files</param>
        /// <returns>Group domain in Okta</returns>
        public string MapGroupDomainFromCyviRelToOkta(string domainInCyviRel)
        {
            string domainInOkta = domainInCyviRel;

            // Each call re-parses the mapping text; a malformed line throws here, not when the
            // configuration is saved.
            if (pluginConfiguration.Contains("OktaGroupDomainMapping") && !string.IsNullOrEmpty(pluginConfiguration["OktaGroupDomainMapping"]))
            {
                // Retrieve the domain mapping
                StringDictionary domainMappings = GetDomainMappings(Constants.DOMAIN_MAPPING_TYPE.CYVIREL_TO_OKTA, Constants.DOMAIN_MAPPING_LEVEL.GROUP);

                // Attempt to map
                if (domainMappings.ContainsKey(domainInCyviRel))
                {
                    domainInOkta = domainMappings[domainInCyviRel];
                }
            }

            return domainInOkta;
        }

        /// <summary>
        /// Map Okta account name domains to M-Files domains
        /// </summary>
        /// <param name="accountNamesInOkta">User account names in Okta (with downlevel account name)</param>
        /// <returns>User account names in M-Files</returns>
        public List<string> MapUserAccountDomainsFromOktaToCyviRel(List<string> accountNamesInOkta)
        {
            List<string> accountNamesInCyviRel = new List<string>();

            if (pluginConfiguration.Contains("OktaUserDomainMapping") && !string.IsNullOrEmpty(pluginConfiguration["OktaUserDomainMapping"]))
            {
                StringDictionary domainMappings = GetDomainMappings(Constants.DOMAIN_MAPPING_TYPE.OKTA_TO_CYVIREL, Constants.DOMAIN_MAPPING_LEVEL.USER);

                foreach (string accountNameInOkta in accountNamesInOkta)
                {
                    string accountNameInCyviRel = accountNameInOkta;

                    // Attempt to map the domain
                    if (accountNameInOkta.Contains("\\"))
                    {
                        // Only the domain is trimmed before lookup; the mapped value itself is
                        // not, so "CORP: corp" keeps its leading space.
                        string accountDomainInOkta = accountNameInOkta.Split('\\')[0].Trim();
                        string accountNameInOnlyInOkta = accountNameInOkta.Split('\\')[1].Trim();

                        // Check if mapping has been defined
                        if (domainMappings.ContainsKey(accountDomainInOkta))
                        {
                            accountNameInCyviRel = domainMappings[accountDomainInOkta] + "\\" + accountNameInOnlyInOkta;
                        }
                    }

                    accountNamesInCyviRel.Add(accountNameInCyviRel);
                }
            }
            else
            {
                // Add domains as they are in Okta
                accountNamesInCyviRel = accountNamesInOkta;
            }

            return accountNamesInCyviRel;
        }

        /// <summary>
        /// Map Okta account names domains from M-Files
        /// </summary>
        /// <param name="accountNameInCyviRel">Account name in M-Files</param>
        /// <returns>Account name in Okta</returns>
        public string MapUserAccountDomainFromCyviRelToOkta(string accountNameInCyviRel)
        {
            string accountNameInOkta = accountNameInCyviRel;

            if (pluginConfiguration.Contains("OktaUserDomainMapping") && !string.IsNullOrEmpty(pluginConfiguration["OktaUserDomainMapping"]))
            {
                // Retrieve the domain mapping
                StringDictionary domainMappings = GetDomainMappings(Constants.DOMAIN_MAPPING_TYPE.CYVIREL_TO_OKTA, Constants.DOMAIN_MAPPING_LEVEL.USER);

                // Attempt to map
                if (accountNameInCyviRel.Contains("\\"))
                {
                    // Only the first backslash separates domain and name; later parts are lost.
                    string accountDomainInCyviRel = accountNameInCyviRel.Split('\\')[0].Trim();
                    string accountNameInOnlyInCyviRel = accountNameInCyviRel.Split('\\')[1].Trim();

                    // Check if mapping has been defined
                    if (domainMappings.ContainsKey(accountDomainInCyviRel))
                    {
                        accountNameInOkta = domainMappings[accountDomainInCyviRel] + "\\" + accountNameInOnlyInCyviRel;
                    }
                }
            }

            return accountNameInOkta;
        }

        /// <summary>
        /// Gets user or group domain mappings
        /// </summary>
        /// <param name="mappingType">Determine the type of mapping (Okta to M-Files or M-Files to Okta)</param>
        /// <param name="mappingLevel">Determine the level of mapping (user or group)</param>
        /// <returns>Dictionary containing the domain mappings</returns>
        StringDictionary GetDomainMappings(Constants.DOMAIN_MAPPING_TYPE mappingType, Constants.DOMAIN_MAPPING_LEVEL mappingLevel)
        {
            // StringDictionary stores keys in lower case, so lookups are case-insensitive, and a
            // duplicate key (e.g. two lines mapping the same domain) keeps its last value.
            StringDictionary domainMappings = new StringDictionary();

            using (StringReader reader = new StringReader((mappingLevel == Constants.DOMAIN_MAPPING_LEVEL.GROUP) ? pluginConfiguration["OktaGroupDomainMapping"] : pluginConfiguration["OktaUserDomainMapping"]))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Each line must be "okta:cyvirel"; a line without ":" (including an empty
                    // line) is skipped, and extra colons are ignored beyond the second
                    // part.
                    string[] mapping = line.Split(':');

                    if (mapping.Length < 2)
                    {
                        continue;
                    }

                    if (mappingType == Constants.DOMAIN_MAPPING_TYPE.OKTA_TO_CYVIREL)
                    {
                        domainMappings[mapping[0]] = mapping[1];
                    }
                    else if (mappingType == Constants.DOMAIN_MAPPING_TYPE.CYVIREL_TO_OKTA)
                    {
                        // The reverse direction swaps key and value, so when two domains are mapped to
                        // the same target domain, the last line is kept.
                        domainMappings[mapping[1]] = mapping[0];
                    }
                }
            }

            return domainMappings;
        }
    }
}
