/*
 * Converts account names between the DOMAIN\name and name@domain forms, and rewrites domain parts
 * according to the optional domainmapping plugin setting. Each mapping method first checks that
 * the setting is present and non-empty; if it is not, names pass through unchanged. When the
 * setting is there, GetDomainMappings parses it into a dictionary whose direction is chosen by the
 * DOMAIN_MAPPING_TYPE value, and the caller replaces any domain found as a key. Domains without an
 * entry are kept as they are.
 */
using MSASPlugin = CyviRel.Synchronization.AzureAD;

using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.SynchronizationProviders;
using System.Collections.Specialized;
using System.IO;

namespace CyviRel.Synchronization.AzureAD
{
    class FormatHelper
    {
        /// <summary>
        /// Plugin settings; only the domainmapping key is read by this class.
        /// </summary>
        private ISynchronizationStringDictionary pluginConfiguration;

        public FormatHelper(ISynchronizationStringDictionary pluginSettings)
        {
            this.pluginConfiguration = pluginSettings;
        }

        /// <summary>
        /// Converts the Down-Level Logon name to User Principal Name
        /// </summary>
        /// <param name="downLevelAccountName">Name of the down level account.</param>
        /// <returns></returns>
        public string DownLevelToUPN(string downLevelAccountName)
        {
            string userPrincipalName = "";
            if (downLevelAccountName.Contains("\\"))
            {
                userPrincipalName = downLevelAccountName.Split('\\')[1] + "@" + downLevelAccountName.Split('\\')[0];
            }
            else
            {
                userPrincipalName = downLevelAccountName;
            }
            return userPrincipalName;
        }

        /// <summary>
        /// Converts the User Principal Name to Down-Level Logon Name.
        /// </summary>
        /// <param name="userPrincipalName">Name of the user principal.</param>
        /// <returns></returns>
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
        /// Maps domains from AAD to M-Files domain format
        /// </summary>
        /// <param name="domainsInAAD">The domains in AAD.</param>
        /// <returns></returns>
        public List<string> MapDomainsFromAADToCyviRel(List<string> domainsInAAD)
        {
            List<string> domainsInCyviRel = new List<string>();
            // Domains without a mapping entry are copied unchanged, so the result has one entry
            // per input, in the same order.
            if (pluginConfiguration.Contains("domainmapping") && !string.IsNullOrEmpty(pluginConfiguration["domainmapping"]))
            {
                StringDictionary domainMappings = GetDomainMappings(Constants.DOMAIN_MAPPING_TYPE.AAD_TO_CYVIREL);

                foreach (string domainInAAD in domainsInAAD)
                {
                    string domainInCyviRel = domainInAAD;
                    if (domainMappings.ContainsKey(domainInAAD))
                    {
                        domainInCyviRel = domainMappings[domainInAAD];
                    }
                    domainsInCyviRel.Add(domainInCyviRel);
                }
            }
            else
            {
                // The input list itself is returned, not a copy, so later changes to the result
                // also change the caller's list.
                domainsInCyviRel = domainsInAAD;
            }
            return domainsInCyviRel;
        }

        /// <summary>
        /// Maps domains from  M-Files to AAD domain format
        /// </summary>
        /// <param name="domainInCyviRel">The domains In M-files.</param>
        /// <returns></returns>
        public string MapDomainFromCyviRelToAAD(string domainInCyviRel)
        {
            string domainInAAD = domainInCyviRel;
            if (pluginConfiguration.Contains("domainmapping") && !string.IsNullOrEmpty(pluginConfiguration["domainmapping"]))
            {
                StringDictionary domainMappings = GetDomainMappings(Constants.DOMAIN_MAPPING_TYPE.CYVIREL_TO_AAD);

                // StringDictionary stores keys in lower case, so this lookup ignores case, while
                // the returned value keeps the case written in the setting.
                if (domainMappings.ContainsKey(domainInCyviRel))
                {
                    domainInAAD = domainMappings[domainInCyviRel];
                }
            }
            return domainInAAD;
        }

        /// <summary>
        /// Maps the user account domains from AAD To CyviRel.
        /// </summary>
        /// <param name="accountNamesInAAD">The account names.</param>
        /// <returns></returns>
        public List<string> MapUserAccountDomainsFromAADToCyviRel(List<string> accountNamesInAAD)
        {
            List<string> accountNamesInCyviRel = new List<string>();

            if (pluginConfiguration.Contains("domainmapping") && !string.IsNullOrEmpty(pluginConfiguration["domainmapping"]))
            {
                StringDictionary domainMappings = GetDomainMappings(Constants.DOMAIN_MAPPING_TYPE.AAD_TO_CYVIREL);

                foreach (string accountName in accountNamesInAAD)
                {
                    string accountNameInCyviRel = accountName;
                    // Only DOMAIN\name forms are remapped; other names, such as UPNs, are added
                    // unchanged. Both parts are trimmed before use, so 'A \ b' with the mapping
                    // line 'A:B' becomes 'B\b'.
                    if (accountName.Contains("\\"))
                    {
                        string domainNameInAAD = accountName.Split('\\')[0].Trim();
                        string domainAccountNameInAAD = accountName.Split('\\')[1].Trim();

                        if (domainMappings.ContainsKey(domainNameInAAD))
                        {
                            accountNameInCyviRel = domainMappings[domainNameInAAD] + "\\" + domainAccountNameInAAD;
                        }

                    }
                    accountNamesInCyviRel.Add(accountNameInCyviRel);
                }
            }
            else
            {
                // As above, the caller's list is returned as is.
                accountNamesInCyviRel = accountNamesInAAD;
            }
            return accountNamesInCyviRel;
        }


        /// <summary>
        /// Maps the user account domain from M-Files to AAD format.
        /// </summary>
        /// <param name="accountNameInCyviRel">The User Account Name.</param>
        /// <returns></returns>
        public string MapUserAccountDomainFromCyviRelToAAD(string accountNameInCyviRel)
        {
            string accountNameInAAD = accountNameInCyviRel;

            if (pluginConfiguration.Contains("domainmapping") && !string.IsNullOrEmpty(pluginConfiguration["domainmapping"]))
            {

                StringDictionary domainMappings = GetDomainMappings(Constants.DOMAIN_MAPPING_TYPE.CYVIREL_TO_AAD);

                // Parsed the same way as in the AAD-to-CyviRel direction, but the mapping is read
                // in reverse.
                if (accountNameInCyviRel.Contains("\\"))
                {
                    string domainNameInAAD = accountNameInCyviRel.Split('\\')[0].Trim();
                    string domainAccountNameInAAD = accountNameInCyviRel.Split('\\')[1].Trim();

                    if (domainMappings.ContainsKey(domainNameInAAD))
                    {
                        accountNameInAAD = domainMappings[domainNameInAAD] + "\\" + domainAccountNameInAAD;
                    }

                }


            }
            return accountNameInAAD;
        }


        /// <summary>
        /// Gets the domain mappings.
        /// </summary>
        /// <param name="mappingType">Type of the mapping.</param>
        /// <returns></returns>
        private StringDictionary GetDomainMappings(Constants.DOMAIN_MAPPING_TYPE mappingType)
        {
            // The setting holds one "aadDomain:cyvirelDomain" pair per line. A line without ':'
            // is skipped, and a key that appears twice keeps its last value.
            StringDictionary mappings = new StringDictionary();
            // The setting is parsed anew on every call; nothing is cached between calls.
            using (StringReader lineReader = new StringReader(pluginConfiguration["domainmapping"]))
            {
                string line = null;
                while ((line = lineReader.ReadLine()) != null)
                {
                    string[] splitLine = line.Split(':');
                    if (splitLine.Length < 2)
                    {
                        continue;
                    }
                    if (mappingType == Constants.DOMAIN_MAPPING_TYPE.AAD_TO_CYVIREL)
                    {
                        // For the line 'aad.example:local', this direction maps aad.example to
                        // local.
                        mappings[splitLine[0]] = splitLine[1];
                    }
                    else if (mappingType == Constants.DOMAIN_MAPPING_TYPE.CYVIREL_TO_AAD)
                    {
                        // This direction swaps key and value, so the same line maps local to
                        // aad.example.
                        mappings[splitLine[1]] = splitLine[0];
                    }
                }
            }
            return mappings;
        }
    }
}
