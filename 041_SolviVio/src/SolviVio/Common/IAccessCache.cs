/*
 * Declares lookups for access information on an object version, object type, class, property
 * definition or named ACL in a given vault; the Obsolete attribute makes every use raise a
 * compiler warning.
 */
namespace SolviVio.Common
{
    using MFilesAPI;
    using System;

    /// <summary>
    /// Provides cached access information.
    /// </summary>
    [Obsolete("This class will be removed.")]
    public interface IAccessCache
    {
        /// <summary>
        /// The isGroup flag says whether userOrGroupID names a user group rather than a user.
        /// </summary>
        ObjVerExPermissions GetObjVerExPermissions(Vault vault, ObjVerEx objVerEx, int userOrGroupID, bool isGroup);
        ObjectAccess GetObjectAccess(Vault vault, int objTypeId);
        ClassAccess GetClassAccess(Vault vault, int classId);
        PropertyAccess GetPropertyAccess(Vault vault, int propId);
        NamedACLAccess GetNamedACLAccess(Vault vault, int naclId);
        AccessCache GetCache(Vault vault);
    }
}
