/*
 * Wraps a loaded client RoleAssignment, exposing its member, its role definitions and a rule for
 * skipping sharing-link entries. The Azure AD aware subclass overrides GetMember.
 */
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    /// <summary>
    /// A standard <see cref="IRoleAssignmentAdaptor"/> implementation for the modern SharePoint (online version).
    /// </summary>
    internal class OnlineRoleAssignmentAdaptor : IRoleAssignmentAdaptor
    {
        /// <summary>
        /// The base version ignores the id lookup and wraps the SharePoint member as it is.
        /// </summary>
        public virtual IPrincipalAdaptor GetMember(Func<int, string> aadIdBySiteIdGetter)
        {
            return new OnlinePrincipalAdaptor(RoleAssignment.Member);
        }

        /// <summary>
        /// Users are never ignored. Skipping applies only when disableSharingLinks is true.
        /// </summary>
        public bool ShouldBeIgnored(bool disableSharingLinks)
        {
            if (RoleAssignment.Member.PrincipalType != PrincipalType.User)
            {
                // A Web principal whose login name contains 'SharingLinks' is skipped.
                if (disableSharingLinks && RoleAssignment.Member.PrincipalType == PrincipalType.Web &&
                    RoleAssignment.Member.LoginName.Contains("SharingLinks"))
                    return true;

                // A security or SharePoint group is skipped only when its login name contains the
                // 'c:0u.c|tenant|' prefix.
                if (disableSharingLinks && (RoleAssignment.Member.PrincipalType == PrincipalType.SecurityGroup ||
                    RoleAssignment.Member.PrincipalType == PrincipalType.SharePointGroup))
                {
                    if (RoleAssignment.Member.LoginName.Contains("c:0u.c|tenant|"))
                        return true;
                }

                return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Builds a new list on every read, with one adaptor per binding, so the bindings must
        /// already be loaded.
        /// </summary>
        public List<IRoleDefinitionAdaptor> RoleDefinitionBindings
        {
            get
            {
                List<IRoleDefinitionAdaptor> roleDefinitionAdaptors = new List<IRoleDefinitionAdaptor>();
                foreach (RoleDefinition ClientObject in this.RoleAssignment.RoleDefinitionBindings)
                {
                    roleDefinitionAdaptors.Add(new OnlineRoleDefinitionAdaptor(ClientObject));
                }
                return roleDefinitionAdaptors;
            }
        }

        /// <summary>
        /// Protected so that subclasses can read the member data in their overrides.
        /// </summary>
        protected RoleAssignment RoleAssignment { get; }

        public OnlineRoleAssignmentAdaptor(RoleAssignment roleAssignment)
        {
            this.RoleAssignment = roleAssignment;
        }
    }
}
