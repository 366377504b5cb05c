using System;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Represents connection between a principal (user or group) and list of permissions.
    /// </summary>
    public interface IRoleAssignmentAdaptor
    {
        /// <summary>
        /// Gets principal which is either a user or a group of users.
        /// </summary>
        IPrincipalAdaptor GetMember(Func<int,string> aadIdBySiteIdGetter);

        /// <summary>
        /// Gets list of permissions for this assignment.
        /// </summary>
        List<IRoleDefinitionAdaptor> RoleDefinitionBindings { get; }

        /// <summary>
        /// Returns true if permission has to be ignored (for anonymous users).
        /// </summary>
        /// <param name="disableSharingLinks">Flag indicating if sharing links are disabled or not.</param>
        bool ShouldBeIgnored(bool disableSharingLinks);
    }
}
