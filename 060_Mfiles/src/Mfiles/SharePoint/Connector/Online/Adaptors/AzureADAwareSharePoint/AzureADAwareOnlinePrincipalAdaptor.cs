/*
 * Adapts a SharePoint Online CSOM principal (a user, domain group or SharePoint group) to
 * IPrincipalAdaptor, and resolves Azure AD members of SharePoint groups through an optional lookup
 * delegate. The constructor reads the login name at once, so properties such as those named by
 * GetUserPropertiesToLoad or GetGroupPropertiesToLoad must already be loaded. Id, GetName and
 * GetSubject build identifiers from the principal type, login name and site id, and ExtractId
 * parses a SharePoint group Id back. Members is a lazy iterator that writes Application event log
 * warnings for unreadable groups and unresolved Azure AD members.
 */
using System;
using System.Collections.Generic;
using Mfiles.SharePoint.Connector.Online.Adaptors.AzureAD;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.SharePoint.Client;
using MFilesAPI;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core;
using System.Diagnostics;
using System.Text;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.AzureADAwareSharePoint
{
    internal partial class AzureADAwareOnlinePrincipalAdaptor : IPrincipalAdaptor
    {
        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="principal">User or group</param>
        /// <param name="siteId">Site id</param>
        /// <param name="directoryObjectGetter">Optional delegate for obtaining directory objects</param>
        public AzureADAwareOnlinePrincipalAdaptor(Principal principal, string siteId, Func<string, bool, bool, DirectoryObjectData> directoryObjectGetter = null)
        {
            // _principal must be set before GetEmail runs, because GetEmail reads it through
            // IsUser and the login name.
            _principal = principal;
            this.Email = GetEmail();
            this.LoginName = _principal.LoginName;

            // siteId may be empty only for users. SharePoint group Ids embed it, and it is handed
            // on to every wrapped membership and member.
            if (string.IsNullOrEmpty(siteId) && principal.PrincipalType != PrincipalType.User)
                throw new ArgumentNullException(nameof(siteId));
            _siteId = siteId;

            _directoryObjectGetter = directoryObjectGetter;
        }
        #endregion Constructors

        #region Properties
        public bool IsUser => _principal.PrincipalType == PrincipalType.User;
        public bool IsDomainGroup => _principal.PrincipalType == PrincipalType.SecurityGroup || _principal.PrincipalType == PrincipalType.DistributionList;
        public bool IsSharePointGroup => _principal.PrincipalType == PrincipalType.SharePointGroup;
        public string Email { get; }
        /// <summary>
        /// Users and domain groups are expected to arrive as CSOM User objects, and any other
        /// runtime type throws. SharePoint groups have no admin flag here and return null.
        /// </summary>
        public bool? IsSiteAdmin => (IsUser || IsDomainGroup) ? (_principal as User ?? throw new Exception("Cannot convert principal to user.")).IsSiteAdmin : (bool?)null;
        public string GetSecurityGroupNameForAssociation(Dictionary<string, string> knownSecurityGroups) => Core.RepositorySessionConfiguration.SecurityGroup.KnownGroupNameForAssociation(_principal.LoginName, knownSecurityGroups);

        /// <summary>
        /// Id for principal
        /// </summary>
        public string Id => IsSharePointGroup
            ? $"{_siteId}|{_principal.Id.ToString()}" :
            IsDomainGroup
            ? _principal.LoginName :
            IsUser
            ? (string.IsNullOrEmpty((_principal as User).AadObjectId?.NameId) ? _principal.LoginName : (_principal as User).AadObjectId.NameId)
            : throw new Exception("Principal type not supported.");

        public string LoginName { get; }
        /// <summary>
        /// For users and domain groups, each SharePoint group in User.Groups is wrapped with the
        /// same site id and lookup delegate, so that collection must have been loaded. SharePoint
        /// groups return an empty array.
        /// </summary>
        public IEnumerable<IPrincipalAdaptor> Memberships => (IsUser || IsDomainGroup)
            ? (IEnumerable<IPrincipalAdaptor>)(_principal as User ?? throw new Exception("Cannot convert principal to user.")).Groups.Select(g =>
                    new AzureADAwareOnlinePrincipalAdaptor(g, _siteId, _directoryObjectGetter))
            : (new IPrincipalAdaptor[] { });

        /// <summary>
        /// A lazy iterator: nothing runs until enumeration starts. The missing-member warning after
        /// the loop is written only when a caller enumerates to the end. Only SharePoint groups
        /// yield members. Users come first, then the other principals in a second pass over
        /// group.Users.
        /// </summary>
        public IEnumerable<IPrincipalAdaptor> Members
        {
            get
            {
                // Created only when a lookup returns null, so the final warning is skipped
                // whenever every Azure AD member resolves.
                List<Tuple<string, string>> missingMembersToReport = null;

                if (IsSharePointGroup)
                {
                    Group group = _principal as Group ?? throw new Exception("Cannot convert principal to group.");
                    // Without permission to view membership, nothing is yielded and a warning with
                    // event id 3 is logged instead.
                    if (group.CanCurrentUserViewMembership)
                    {
                        foreach (var member in group.Users.Where(u => u.PrincipalType == PrincipalType.User)
                                                          .Select(u => new AzureADAwareOnlinePrincipalAdaptor(u, _siteId)))
                        {
                            yield return member;
                        }
                        foreach (var member in group.Users.Where(u => u.PrincipalType != PrincipalType.User)
                                                          .Select(u => u))
                        {
                            // Only login names with these two claim prefixes are resolved through
                            // Azure AD. Every other non-user principal is wrapped as a SharePoint
                            // principal without the lookup delegate.
                            if (member.LoginName.StartsWith("c:0t.c|tenant|") || member.LoginName.StartsWith("c:0o.c|federateddirectoryclaimprovider|"))
                            {
                                // We assume that this is an azure active directory object with login name like:
                                // "c:0t.c|tenant|<object id>"
                                // "c:0o.c|federateddirectoryclaimprovider|<object id>_o"

                                string id = member.LoginName.Split('|').Last();

                                // Example: "…|<guid>_o" splits into the GUID and "o", so isGroup
                                // is true. "…|<guid>" gives a single part, so isGroup is false.
                                // The GUID is normalised through Guid.ToString before it is passed
                                // on.
                                var idArray = id.Split('_');
                                var isGroup = Guid.TryParse(idArray[0], out Guid idGuid) && idArray.Count() == 2 && idArray[1] == "o";

                                if (string.IsNullOrEmpty(idGuid.ToString()))
                                {
                                    // If the member doesn't have an Azure object ID, an exception is thrown
                                    throw new Exception($"The member {member.Title} doesn't contain an Azure object ID.");
                                }

                                // When no lookup delegate was supplied, Azure AD claim members are
                                // dropped and are not reported as missing.
                                if (_directoryObjectGetter != null)
                                {
                                    // The delegate receives the id, the owners flag parsed above
                                    // and its negation.
                                    DirectoryObjectData directoryObject = _directoryObjectGetter?.Invoke(idGuid.ToString(), isGroup, !isGroup);
                                    if (directoryObject != null)
                                    {
                                        // The resolved object is wrapped without an owners flag or
                                        // member list, so its Id has no "_o" suffix and its
                                        // Members are empty.
                                        yield return new AzureADObjectAdaptor(directoryObject.DirectoryObject);
                                    }
                                    else
                                    {
                                        if (missingMembersToReport == null)
                                        {
                                            missingMembersToReport = new List<Tuple<string, string>>();
                                        }
                                        // Records the display title and the GUID for the summary
                                        // warning written after enumeration.
                                        missingMembersToReport.Add(new Tuple<string, string>(member.Title, idGuid.ToString()));
                                    }
                                }
                            }
                            else
                            {
                                yield return new AzureADAwareOnlinePrincipalAdaptor(member, _siteId);
                            }
                        }
                    }
                    else
                    {
                        string eventMessage = $"Current user was not able to get members of the group '{this.Id}'.";
                        using (EventLog eventLog = new EventLog("Application"))
                        {
                            eventLog.Source = "M-Files Connector for SharePoint Online";
                            eventLog.WriteEntry(eventMessage, EventLogEntryType.Warning, 3);
                        }
                    }
                }
                // Reached only after a full enumeration. All unresolved Azure AD members go into
                // one warning entry, one line each, in the order they were met.
                if (missingMembersToReport != null)
                {
                    StringBuilder eventMessage = new StringBuilder("These domain groups couldn't be found in Azure AD:\n\n");
                    foreach (var missingMember in missingMembersToReport)
                    {
                        eventMessage.Append($"- Name: {missingMember.Item1}, ID: {missingMember.Item2} \n");
                    }
                    eventMessage.Append($"\nThese groups will not be returned as members of the Sharepoint group \"{this.Id}\" during synchronization.");
                    using (EventLog eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = "M-Files Connector for SharePoint Online";
                        eventLog.WriteEntry(eventMessage.ToString(), EventLogEntryType.Warning, 3);
                    }
                }
            }
        }
        #endregion Properties


        #region Public methods
        /// <summary>
        /// Domain groups and SharePoint groups become group subjects. A user subject's name is the
        /// last '|' segment of the login name.
        /// </summary>
        public Subject GetSubject(string domain)
        {
            switch (_principal.PrincipalType)
            {
                case PrincipalType.User:
                    return Subject.User(Id, GetUserName());
                case PrincipalType.SecurityGroup:
                case PrincipalType.DistributionList:
                case PrincipalType.SharePointGroup:
                    return Subject.Group(Id, GetGroupName(domain));
                default:
                    throw new NotSupportedException("The given principal type is not supported by M-Files. Principal type: " + _principal.PrincipalType);
            }
        }

        /// <summary>
        /// Applies only when disableSharingLinks is true. SharePoint groups with "SharingLinks" in
        /// the title and domain groups with "c:0u.c|tenant|" in the title are ignored, and
        /// everything else is kept.
        /// </summary>
        public bool ShouldGroupBeIgnored(bool disableSharingLinks)
        {
            if (disableSharingLinks
            && IsSharePointGroup && _principal.Title.Contains("SharingLinks"))
            {
                return true;
            }
            if (disableSharingLinks
            && IsDomainGroup && _principal.Title.Contains("c:0u.c|tenant|"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the last '|' segment of a user's login name, but only when it contains '@'.
        /// Groups and other login names give null.
        /// </summary>
        private string GetEmail()
        {
            if (!IsUser)
                return null;

            string lastPartOfLoginName = ExtractLastPartOfLoginName();
            if (!lastPartOfLoginName.Contains('@'))
                return null;

            return lastPartOfLoginName;
        }

        public string GetName(string domain) => IsUser ? GetUserName() : GetGroupName(domain);

        /// <summary>
        /// Unlike GetEmail, returns the last segment even when it has no '@'. A login name with no
        /// '|' is returned whole.
        /// </summary>
        private string GetUserName()
        {
            if (!IsUser)
                throw new InvalidOperationException("The principal is not of the user type.");

            return ExtractLastPartOfLoginName();
        }

        /// <summary>
        /// SharePoint groups always use their title and ignore the domain. Domain groups get
        /// "domain\Title" when a domain is given: domain "D" and title "Staff" give "D\Staff".
        /// </summary>
        private string GetGroupName(string domain)
        {
            string group;

            if (IsSharePointGroup)
            {
                group = _principal.Title;
            }
            else if (IsDomainGroup)
            {
                if (string.IsNullOrEmpty(domain))
                {
                    group = _principal.Title;
                }
                else
                {
                    group = $"{domain}\\{_principal.Title}";
                }
            }
            else
            {
                throw new Exception("Not supported principal type.");
            }

            return group;
        }

        private string ExtractLastPartOfLoginName()
        {
            char separator = '|';
            return _principal.LoginName.Split(separator).Last();
        }

        /// <summary>
        /// Check if the given string's format is a valid principal id format.
        /// </summary>
        /// <param name="id">String to use</param>
        /// <returns>True if the string's format is valid, false otherwise</returns>
        public static bool IsValidIdFormat(string id) => ExtractId(id, out int objectId, out string siteId);

        /// <summary>
        /// Extract the SharePoint object id and site id from a principal id formed with GetId.
        /// </summary>
        /// <param name="id">Id to extract data from</param>
        /// <param name="objectId">Object id that is extracted</param>
        /// <param name="siteId">Site id that is extracted</param>
        /// <returns>True if data was succesfully extracted, false otherwise</returns>
        public static bool ExtractId(string id, out int objectId, out string siteId)
        {
            bool success = false;

            objectId = 0;
            siteId = string.Empty;

            // Accepts only the SharePoint group Id form "siteGuid|number": exactly two parts, a
            // GUID then an int. "<guid>|7" gives objectId 7 and siteId as the GUID in lower-case
            // hyphenated form. A three-part claim login name, or a user Id without '|', fails.
            string[] parts = id.Split(new[] { '|' });
            if (parts.Count() == 2)
            {
                success = Guid.TryParse(parts[0], out Guid guid) && int.TryParse(parts[1], out objectId);
                siteId = guid.ToString();
            }

            return success;
        }


        /// <summary>
        /// Retrieval expressions for CSOM Load covering the User properties this adaptor reads,
        /// including AadObjectId for Id and IsSiteAdmin. With the flag set, the expressions from
        /// GetGroupMembershipProperties are appended.
        /// </summary>
        public static Expression<Func<User, object>>[] GetUserPropertiesToLoad(bool includeGroupMemberships)
        {
            List<Expression<Func<User, object>>> propertiesToLoad = new List<Expression<Func<User, object>>>
            {
                u => u.LoginName,
                u => u.IsSiteAdmin,
                u => u.Id,
                u => u.Title,
                u => u.PrincipalType,
                u => u.Email,
                u => u.AadObjectId,
            };

            if (includeGroupMemberships)
            {
                propertiesToLoad.AddRange(GetGroupMembershipProperties());
            }

            return propertiesToLoad.ToArray();
        }

        /// <summary>
        /// Group counterpart of the user list. It loads CanCurrentUserViewMembership, which Members
        /// checks before reading users. With the flag set, the expressions from
        /// GetGroupMemberProperties are appended.
        /// </summary>
        public static Expression<Func<Group, object>>[] GetGroupPropertiesToLoad(bool includeGroupMembers)
        {
            List<Expression<Func<Group, object>>> propertiesToLoad = new List<Expression<Func<Group, object>>>

            {
                g => g.Title,
                g => g.Id,
                g => g.PrincipalType,
                g => g.LoginName,
                g => g.CanCurrentUserViewMembership,
            };

            if (includeGroupMembers)
            {
                propertiesToLoad.AddRange(GetGroupMemberProperties());
            }

            return propertiesToLoad.ToArray();
        }

        #endregion Public methods

        #region Private variables
        private Principal _principal;
        private string _siteId;
        /// <summary>
        /// Optional. It is passed on to wrapped memberships but not to wrapped members.
        /// </summary>
        private Func<string, bool, bool, DirectoryObjectData> _directoryObjectGetter;
        #endregion Private variables
    }
}
