/*
 * Wraps a CSOM principal (a user, SharePoint group, security group or distribution list) for the
 * connector. It works out the email, names, site-admin flag, memberships and members from the
 * principal's type, login name and title. The constructor reads LoginName and PrincipalType
 * straight away, so both must already be loaded on the principal. GetUserPropertiesToLoad and
 * GetGroupPropertiesToLoad list the load expressions that callers hand to CSOM for this. Users are
 * named by the last '|'-separated segment of their login name and groups by their title, which a
 * domain may prefix for domain groups.
 */
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    /// <summary>
    /// Implements IPrincipalAdaptor based on the classes of the Client-Side Object Model (CSOM).
    /// </summary>
    internal partial class OnlinePrincipalAdaptor : IPrincipalAdaptor
    {

        #region Constants

        /// <summary>
        /// Title fragment that ShouldGroupBeIgnored looks for in SharePoint group titles.
        /// </summary>
        public const string SharingLinksSPGSegment = "SharingLinks";
        /// <summary>
        /// Fragment that ShouldGroupBeIgnored looks for in security group and distribution list
        /// titles.
        /// </summary>
        private const string SharingLinksADGSegment = "c:0u.c|tenant|";
        public const string LimitedAccessSystemGroup = "Limited Access System Group";
        #endregion

        #region Private field(s)

        private Principal _principal;

        #endregion

        #region properties

        /// <summary>
        /// The type checks read PrincipalType on every call, so that property must be loaded;
        /// GetSubject, GetName and the membership properties all branch on these checks.
        /// </summary>
        public bool IsUser => _principal.PrincipalType == PrincipalType.User;

        public bool IsDomainGroup => _principal.PrincipalType == PrincipalType.DistributionList || _principal.PrincipalType == PrincipalType.SecurityGroup;

        public bool IsSharePointGroup => _principal.PrincipalType == PrincipalType.SharePointGroup;

        public string GetSecurityGroupNameForAssociation(Dictionary<string, string> knownSecurityGroups)
        {
            return null;
        }

        #endregion

        #region from IPrincipalAdaptor

        public string Email { get; }

        /// <summary>
        /// SharePoint groups give null. For users and domain groups the wrapped object must be a
        /// User instance, otherwise an exception is thrown; IsSiteAdmin must also be loaded.
        /// </summary>
        public bool? IsSiteAdmin => (IsUser || IsDomainGroup) ? ((_principal as User ?? throw new Exception("Cannot convert principal to user.")).IsSiteAdmin) : (bool?)null;

        public string Id => _principal.Id.ToString();

        public string LoginName { get; }

        /// <summary>
        /// The Groups collection must be loaded for a user, and each group is wrapped in a new
        /// adaptor every time the sequence is enumerated; any other principal type yields an empty
        /// array.
        /// </summary>
        public IEnumerable<IPrincipalAdaptor> Memberships =>
            (IsUser || IsDomainGroup) ?
            ((IEnumerable<IPrincipalAdaptor>)(_principal as User ?? throw new Exception("Cannot convert principal to user.")).Groups.Select(g => new OnlinePrincipalAdaptor(g))) :
            (new IPrincipalAdaptor[0]);

        public IEnumerable<IPrincipalAdaptor> Members {
            get
            {
                // Users and domain groups have no member list here, so they yield an empty array.
                if(!IsSharePointGroup)
                {
                    return new IPrincipalAdaptor[0];
                }
                Group group = _principal as Group ?? throw new Exception("Cannot convert principal to group.");
                // If the current user cannot view the membership, the result is empty rather than
                // an error; this needs CanCurrentUserViewMembership, which
                // GetGroupPropertiesToLoad requests.
                if (group.CanCurrentUserViewMembership)
                {
                    return group.Users.Select(u => new OnlinePrincipalAdaptor(u));
                }
                else
                {
                    return new IPrincipalAdaptor[0];
                }
                
            }
        }

        public OnlinePrincipalAdaptor(Principal principal)
        {
            // Must be set before GetEmail, which reads the principal's type and login name.
            _principal = principal;
            Email = GetEmail();
            LoginName = _principal.LoginName;
        }

        /// <param name="domain">Specifies the domain to be used for groups. If empty, the current user's domain will be used.</param>
        public CyviRel.Extensibility.ExternalRepositories.Subject GetSubject(string domain)
        {
            switch (_principal.PrincipalType)
            {
                case PrincipalType.User:
                    // A user becomes a subject with its numeric id as a string plus the last
                    // login-name segment, e.g. login "x|y|z" with Id 7 gives ("7", "z").
                    return CyviRel.Extensibility.ExternalRepositories.Subject.User(Id, GetUserName());
                case PrincipalType.SharePointGroup:
                case PrincipalType.SecurityGroup:
                case PrincipalType.DistributionList:
                    // The domain only affects security groups and distribution lists; SharePoint
                    // groups keep their bare title.
                    return CyviRel.Extensibility.ExternalRepositories.Subject.Group(Id, GetGroupName(domain));
                default:
                    // Any other principal type cannot be turned into a subject and raises
                    // NotSupportedException.
                    throw new NotSupportedException("The given principal type is not supported by M-Files. Principal type: " + _principal.PrincipalType.ToString());
            }
        }

        public bool ShouldGroupBeIgnored(bool disableSharingLinks)
        {
            // Both checks apply only when disableSharingLinks is true, and each matches its
            // fragment with a case-sensitive substring search of the title.
            if (disableSharingLinks && IsSharePointGroup && _principal.Title.Contains(SharingLinksSPGSegment))
            {
                return true;
            }

            if (disableSharingLinks && IsDomainGroup && _principal.Title.Contains(SharingLinksADGSegment))
            {
                return true;
            }

            return false;
        }

        private string GetEmail()
        {
            // Groups never have an email.
            if (!IsUser)
            {
                return null;
            }
            string lastPart = ExtractLastPartOfLoginName();
            // The last login-name segment counts as an email only if it holds '@': "a|b|c@d" gives
            // "c@d", but "a|b|c" gives null.
            if (!lastPart.Contains('@'))
            {
                return null;
            }
            return lastPart;
        }

        public string GetName(string domain)
        {
            if (IsUser)
            {
                return GetUserName();
            }
            else
            {
                return GetGroupName(domain);
            }
        }

        private string GetUserName()
        {
            if (!IsUser)
            {
                // Guards the direct callers: GetSubject and GetName reach this only for users.
                throw new InvalidOperationException("The principal is not of user type.");
            }

            return ExtractLastPartOfLoginName();
        }

        private string GetGroupName(string domain)
        {
            string name;

            if (IsSharePointGroup)
            {
                // A SharePoint group's name is its title, unchanged, whatever domain is passed.
                name = _principal.Title;
            }
            else if (IsDomainGroup)
            {
                if (string.IsNullOrEmpty(domain))
                {
                    name = _principal.Title;
                }
                else
                {
                    // With domain "D" and title "T" the name becomes "D\T".
                    name = domain + @"\" + _principal.Title;
                }

                //Check whether the group is an owners group or not.
                bool isOwnersGroup = false;
                string[] split = _principal.LoginName.Split('|');
                // An owners group has a login name of exactly three '|' segments with these two
                // fixed leading segments, and a third segment of a GUID, '_' and "o". For example,
                // "c:0o.c|federateddirectoryclaimprovider|<guid>_o" gets " - Owners" appended. A
                // third segment that is not a valid GUID, or has any other suffix, leaves the name
                // as it is.
                if (split.Count() == 3 && split[0] == "c:0o.c" && split[1] == "federateddirectoryclaimprovider")
                {
                    string[] idAndExtension = split[2].Split('_');
                    if (idAndExtension.Count() == 2 && Guid.TryParse(idAndExtension[0], out Guid id))
                    {
                        if (idAndExtension[1] == "o")
                        {
                            isOwnersGroup = true;
                        }
                    }
                }

                if (isOwnersGroup)
                {
                    name += " - Owners";
                }
            }
            else
            {
                // Users and any other principal type cannot be named as groups.
                throw new Exception("Not supported principal type.");
            }
            
            return name;
        }

        private string ExtractLastPartOfLoginName()
        {
            const char SEPARATOR = '|';
            // A login name with no '|' comes back whole, because Split then yields a single
            // element.
            return _principal.LoginName.Split(SEPARATOR).Last();
        }

        public static bool IsValidIdFormat(string id)
        {
            // Valid ids are decimal Int32 strings, matching what Id produces: "42" passes, while
            // "4.2", "" and values beyond the Int32 range fail.
            return ExtractId(id, out int dummy);
        }

        public static bool ExtractId(string id, out int objectId)
        {
            return int.TryParse(id, out objectId);
        }

        /// <summary>
        /// Pass these to CSOM's Load before wrapping users, because the constructor and the
        /// properties read every listed value. Group memberships are added only on request, since
        /// Memberships needs them.
        /// </summary>
        public static System.Linq.Expressions.Expression<Func<User, object>>[] GetUserPropertiesToLoad(bool includeGroupMemberships)
        {
            List<System.Linq.Expressions.Expression<Func<User, object>>> toLoad = new List<System.Linq.Expressions.Expression<Func<User, object>>>
            {
                u => u.LoginName,
                u => u.IsSiteAdmin,
                u => u.Id,
                u => u.Title,
                u => u.PrincipalType //User, SharePointGroup, SecurityGroup or DistributionList
            };

            if (includeGroupMemberships)
            {
                toLoad.AddRange(GetGroupMembershipProperties());
            }

            return toLoad.ToArray();
        }

        /// <summary>
        /// CanCurrentUserViewMembership is listed because Members reads it. Member expressions are
        /// appended only when includeGroupMembers is true.
        /// </summary>
        public static System.Linq.Expressions.Expression<Func<Group, object>>[] GetGroupPropertiesToLoad(bool includeGroupMembers)
        {
            List<System.Linq.Expressions.Expression<Func<Group, object>>> toLoad = new List<System.Linq.Expressions.Expression<Func<Group, object>>>
            {
                g => g.Title,
                g => g.Id,
                g => g.PrincipalType,
                g => g.LoginName,
                g => g.CanCurrentUserViewMembership
            };

            if (includeGroupMembers)
            {
                toLoad.AddRange(GetGroupMemberProperties());
            }

            return toLoad.ToArray();
        }
        #endregion

    }
}
