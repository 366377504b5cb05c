/*
 * Converts SharePoint principals into the repository's user, group and subject records. Every name
 * is resolved through the configured domain, and members or memberships that ShouldGroupBeIgnored
 * reports under the sharing-link setting are left out. Member and membership lists are built only
 * when the request does not mark them as optional. Association properties carry the email, plus a
 * group name for groups or a username for users.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using CyviRel.Extensibility.ExternalRepositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public class PrincipalFactory : IPrincipalFactory
    {
        /// <summary>
        /// Passed to every ShouldGroupBeIgnored call, so it controls which members and memberships
        /// are dropped.
        /// </summary>
        private readonly bool _disableSharingLink;
        private readonly string _domain;
        /// <summary>
        /// Lookup handed to the principal when it picks a security group name for association.
        /// </summary>
        private readonly Dictionary<string, string> _knownSecurityGroups;

        public PrincipalFactory(bool disableSharingLink, string domain, Dictionary<string, string> knownSecurityGroups)
        {
            _disableSharingLink = disableSharingLink;
            _domain = domain;
            _knownSecurityGroups = knownSecurityGroups;
        }

        public UserGroupData CreateUserGroupData(IPrincipalAdaptor principal, UserGroupDataRequest request)
        {
            // Only non-user principals are accepted here, and a user principal raises
            // ArgumentException.
            if (principal.IsUser)
            {
                throw new ArgumentException("Principal is not of group.");
            }

            var info = new UserGroupInfo(new UserGroupIdentity(principal.Id), principal.GetName(_domain));
            var result = new UserGroupData(info.Identity);
            result.UserGroupInfo = info;

            // Members stays unset when the request marks it as optional, so callers must not
            // assume it is non-null.
            if (request.Members.Usage != RequestPartUsage.Optional)
            {
                result.Members = new UserGroupMembers();

                var members = principal.Members
                    .Where(p => !p.ShouldGroupBeIgnored(_disableSharingLink))
                    .Select(p => p.GetSubject(_domain));

                // Each subject that is not a UserSubject is put into Groups through an as-cast.
                foreach (var member in members)
                {
                    if (member is UserSubject)
                    {
                        result.Members.Users.Add(member as UserSubject);
                    }
                    else
                    {
                        result.Members.Groups.Add(member as UserGroupSubject);
                    }
                }
            }

            result.AssociationProperties = new SubjectAssociationPropertyCollection
            {
                Email = principal.Email
            };

            // A known security group name takes priority, and the domain-qualified principal name
            // is the fallback when that name is null or empty.
            string securityGroupName = principal.GetSecurityGroupNameForAssociation(_knownSecurityGroups);

            if (!string.IsNullOrEmpty(securityGroupName))
            {
                result.AssociationProperties.GroupName = securityGroupName;
            }
            else
            {
                result.AssociationProperties.GroupName = principal.GetName(_domain);
            }

            return result;
        }

        public UserData CreateUserData(IPrincipalAdaptor principal, UserDataRequest request)
        {
            // This is the mirror of the group check: a non-user principal raises
            // ArgumentException.
            if (!principal.IsUser)
            {
                throw new ArgumentException("Principal is not of user type.");
            }

            var info = new UserInfo(new UserIdentity(principal.Id), principal.GetName(_domain));
            var result = new UserData(info.Identity);
            result.UserInfo = info;

            if (request.Memberships.Usage != RequestPartUsage.Optional)
            {
                // The as-cast together with the null filter keeps only group subjects, so any user
                // subject returned by GetSubject is dropped from the memberships.
                var groups = principal.Memberships
                    .Where(p => !p.ShouldGroupBeIgnored(_disableSharingLink))
                    .Select(p => p.GetSubject(_domain) as UserGroupSubject)
                    .Where(s => s != null).ToList();

                // A null IsSiteAdmin is treated like false, and in both cases no synthetic
                // administrators group is added.
                if (principal.IsSiteAdmin.HasValue)
                {
                    if (principal.IsSiteAdmin.Value)
                    {
                        // A fixed pseudo-group id and name stand for site collection
                        // administrators, because this membership does not come from the
                        // principal's Memberships.
                        var item = new UserGroupSubject("__SITE_ADMINS__", "Site Collection Administrators");
                        groups.Add(item);
                    }
                }

                result.Memberships = new UserMemberships(groups);
            }

            result.AssociationProperties = new SubjectAssociationPropertyCollection
            {
                Email = principal.Email,
                Username = principal.GetName(_domain)
            };

            return result;
        }

        /// <summary>
        /// Returns a subject without any request handling, using the same domain-qualified
        /// resolution as the other methods.
        /// </summary>
        public Subject CreateSubject(IPrincipalAdaptor principal)
        {
            return principal.GetSubject(_domain);
        }
    }
}
