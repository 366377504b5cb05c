using CyviRel.Extensibility.ExternalRepositories;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Principal (User or Group).
    /// </summary>
    public interface IPrincipalAdaptor
    {
        /// <summary>
        /// True if this is a domain user, false if this is a group.
        /// </summary>
        bool IsUser { get; }

        /// <summary>
        /// True if domain group, false if not.
        /// </summary>
        bool IsDomainGroup { get; }

        /// <summary>
        /// True if SharePoint group, false if not.
        /// </summary>
        bool IsSharePointGroup { get; }
        
        /// <summary>
        /// Gets security group name (group_name@domain)to store the links in the M-Files cache.
        /// </summary>
        /// <param name="knownSecurityGroups">Known security groups.</param>
        /// <returns>The security group name to be stored.</returns>
        string GetSecurityGroupNameForAssociation(Dictionary<string, string> knownSecurityGroups);
        
        /// <summary>
        /// Gets the email address (if available).
        /// </summary>
        string Email { get; }

        /// <summary>
        /// Is site admin user.
        /// </summary>
        bool? IsSiteAdmin { get; }
        
        /// <summary>
        /// This resource's identifier.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Logon name.
        /// </summary>
        string LoginName { get; }

        /// <summary>
        /// Returns memberships (empty if user, or list of users or SharePoint Groups if group).
        /// </summary>
        IEnumerable<IPrincipalAdaptor> Memberships { get; }
        
        /// <summary>
        /// Returns members (empty if user, or list of users or SharePoint Groups if group).
        /// </summary>
        IEnumerable<IPrincipalAdaptor> Members { get; }

        /// <summary>
        /// Returns Azure AD principal that represents the SharePoint site member (SiteMemberId).
        /// </summary>
        /// <returns>Azure AD subject.</returns>
        Subject GetSubject(string domain);

        /// <summary>
        /// Checks if the group has to be ignored and not added to the cache.
        /// </summary>
        /// <param name="disableSharingLinks">Flag indicating if sharing links are disabled or not.</param>
        bool ShouldGroupBeIgnored(bool disableSharingLinks);

        /// <summary>
        /// Gets (display) name of domain user/group.
        /// </summary>
        /// <param name="domain">Domain this SharePoint site resides in.</param>
        /// <returns>(Display) name of domain user/group.</returns>
        string GetName(string domain);
    }
}
