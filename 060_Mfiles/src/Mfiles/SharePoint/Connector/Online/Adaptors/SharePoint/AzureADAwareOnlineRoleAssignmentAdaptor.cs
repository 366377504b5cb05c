/*
 * Resolves the member of a SharePoint role assignment to a principal adaptor that carries an Azure
 * AD identity. Users are mapped to an Azure AD object id through a lookup supplied by the caller.
 * Groups whose login name carries one of two claim prefixes get their GUID parsed from the login
 * name. Every other member is wrapped together with the site id. A user with no Azure AD id gives
 * null after a warning, so callers must handle a null member.
 */
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Online.Adaptors.AzureAD;
using Mfiles.SharePoint.Connector.Online.Adaptors.AzureADAwareSharePoint;
using System;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    /// <summary>
    /// An Azure AD aware <see cref="IRoleAssignmentAdaptor"/> implementation for the modern SharePoint (online version).
    /// Overrides the <see cref="GetMember(Func{int, string})"/> method to resolve the members via Azure AD.
    /// </summary>
    internal sealed class AzureADAwareOnlineRoleAssignmentAdaptor : OnlineRoleAssignmentAdaptor
    {
        /// <summary>
        /// Required by the constructor and passed only to the fallback principal adaptor.
        /// </summary>
        private string _siteId;

        public override IPrincipalAdaptor GetMember(Func<int, string> aadIdBySiteIdGetter)
        {
            if (RoleAssignment.Member.PrincipalType == PrincipalType.User)
            {
                    // Only the user branch uses the lookup, so a null lookup fails only for user
                    // members.
                    if (aadIdBySiteIdGetter == null)
                        throw new ArgumentNullException(nameof(aadIdBySiteIdGetter));

                    // Keeps the text after the last '|', so a claims login 'a|b|name' gives
                    // 'name'.
                    var loginName = RoleAssignment.Member.LoginName.Split('|').Last();
                    var aadId = aadIdBySiteIdGetter(RoleAssignment.Member.Id);
                    if (string.IsNullOrEmpty(aadId) == false)
                        return new AzureADObjectAdaptor(aadId, RoleAssignment.Member.Title, loginName, typeof(Microsoft.Graph.User), false);

                    CyviRel.Logging.MfLog.Warn("Permissions given for user " +
                        $"sharePointId: {RoleAssignment.Member.Id}, loginName: {RoleAssignment.Member.LoginName} are skipped, " +
                        "because it does not exist in Azure AD.");
                    // Null tells the caller to drop this assignment instead of granting it to an
                    // unresolved user.
                    return null;
            }
            if ((RoleAssignment.Member.PrincipalType == PrincipalType.SecurityGroup ||
                RoleAssignment.Member.PrincipalType == PrincipalType.SharePointGroup) &&
                    RoleAssignment.Member.LoginName.StartsWith("c:0t.c|tenant|") ||
                    RoleAssignment.Member.LoginName.StartsWith("c:0o.c|federateddirectoryclaimprovider|"))
            {
                // The last '|' segment is split on '_'; for example '<guid>_o' gives two parts,
                // the GUID and 'o'.
                var originalId = RoleAssignment.Member.LoginName.Split('|').Last().Split('_');
                // It counts as a unified group only when the first part parses as a GUID and there
                // are exactly two parts with 'o' second.
                var isUnifiedGroup = Guid.TryParse(originalId[0], out Guid signedInGroupGuid) &&
                    (originalId.Count() == 2 && originalId[1] == "o");

                return new AzureADObjectAdaptor(signedInGroupGuid.ToString(), RoleAssignment.Member.Title,
                    string.Empty, typeof(Microsoft.Graph.Group), isUnifiedGroup);
            }

            // Any remaining member falls through to a generic wrapper that keeps the site id.
            return new AzureADAwareOnlinePrincipalAdaptor(RoleAssignment.Member, _siteId);
        }

        public AzureADAwareOnlineRoleAssignmentAdaptor(RoleAssignment roleAssignment, string siteId) : base(roleAssignment)
        {
            _siteId = siteId ?? throw new ArgumentNullException(nameof(siteId));
        }
    }
}
