namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Permissions for the user / group..
    /// </summary>
    public interface IBasePermissionsAdaptor
    {
        /// <summary>
        /// Checks if the given high-level permission is present
        /// </summary>
        /// <param name="permissionKind">Permission to check.</param>
        /// <returns></returns>
        bool Has(PermissionKind permissionKind);
    }
}
