/*
 * Wires up the complete set of factories for one SharePoint site in the constructor and exposes
 * them as read-only properties. The connector identity factory is shared by the object-data and
 * folder-data factories. A single permissions factory, holding the domain and the AAD lookup,
 * serves both objects and folders. Principals get their own factory, built from the same domain.
 * The group-name domain is computed only when appending it is enabled; otherwise null is passed
 * down.
 */
namespace Mfiles.SharePoint.Connector.Core.Factories
{
    using ConnectorOperations.Urls;
    using ExtensionMethods;
    using RepositorySessionConfiguration;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class FactoryComplex : IFactoryComplex
    {
        public IConnectorIdentityFactory ConnectorIdentityFactory { get; }
        public IFolderDataFactory FolderDataFactory { get; }
        public IObjectDataFactory ObjectDataFactory { get; }
        public IObjectVersionInfoFactory ObjectVersionInfoFactory { get; }
        public IFolderInfoFactory FolderInfoFactory { get; }
        public IPrincipalFactory PrincipalFactory { get; }

        public FactoryComplex(string absoluteUrl, bool disableSharingLink, bool appendDomainToGroupName, string azureADMappingRule, Dictionary<string, string> knownSecurityGroups, Func<int,string> getAadObjectIdByPrincipalIdOnSite)
        {
            SharePointUrl sharePointUrl = SharePointUrl.FromAbsoluteUrl(absoluteUrl);
            string domain = appendDomainToGroupName ? GetAzureADDomainName(absoluteUrl, azureADMappingRule) : null;

            ConnectorIdentityFactory = new ConnectorIdentityFactory(sharePointUrl.Value);

            var fileInfoFactory = new FileInfoFactory();
            ObjectVersionInfoFactory = new ObjectVersionInfoFactory(fileInfoFactory);

            var permissionFactory = new PermissionsFactory(disableSharingLink, domain, getAadObjectIdByPrincipalIdOnSite);
            ObjectDataFactory = new ObjectDataFactory(permissionFactory, new PropertyExtractor(), ObjectVersionInfoFactory, ConnectorIdentityFactory);
            FolderInfoFactory = new FolderInfoFactory();
            FolderDataFactory = new FolderDataFactory(ObjectDataFactory, FolderInfoFactory, permissionFactory, ConnectorIdentityFactory);

            PrincipalFactory = new PrincipalFactory(disableSharingLink, domain, knownSecurityGroups);
        }

        public static FactoryComplex FromConfiguration(Configuration customConfiguration, Dictionary<string, string> knownSecurityGroups, Func<int, string> getAadObjectIdByPrincipalIdOnSite)
        {
            return new FactoryComplex(
                absoluteUrl: customConfiguration.Location,
                disableSharingLink: customConfiguration.AdvancedSettings.DisableSharingLinks,
                appendDomainToGroupName: customConfiguration.AdvancedSettings.AppendDomainToGroupName,
                azureADMappingRule: customConfiguration.AdvancedSettings.AADDomainNameMappingRule,
                knownSecurityGroups: knownSecurityGroups,
                getAadObjectIdByPrincipalIdOnSite);
        }

        /// <summary>
        /// Keeps only the part of the host before ".sharepoint.com" (found case-insensitively) and
        /// appends ".onmicrosoft.com", then optionally remaps the result.
        /// </summary>
        private string GetAzureADDomainName(string absoluteUrl, string aadDomainNameMappingRule)
        {
            string siteUrl = absoluteUrl.ReplaceCaseInsensitive("https://", "").TrimEnd('/');
            string sharePointSufix = ".sharepoint.com";
            int sufixPosition = siteUrl.IndexOf(sharePointSufix, StringComparison.OrdinalIgnoreCase);
            // For "contoso.sharepoint.com" this yields "contoso.onmicrosoft.com".
            string domainFromSite = siteUrl.Substring(0, sufixPosition) + ".onmicrosoft.com";
            string domain = domainFromSite;

            if (!string.IsNullOrEmpty(aadDomainNameMappingRule))
            {
                // The rule has the form "from:to". For example,
                // "contoso.onmicrosoft.com:contoso.com" turns the derived domain into
                // "contoso.com", compared case-insensitively. A rule naming another domain leaves
                // the result unchanged, and a rule without exactly one colon throws
                // ArgumentException.
                string[] domainMapping = aadDomainNameMappingRule.Split(':');
                if (domainMapping.Count() != 2)
                {
                    throw new ArgumentException("aadDomainNameMappingRule");
                }
                if (domainFromSite.EqualsCaseInsensitive(domainMapping[0]))
                {
                    domain = domainMapping[1];
                }
            }

            return domain;
        }
    }
}
