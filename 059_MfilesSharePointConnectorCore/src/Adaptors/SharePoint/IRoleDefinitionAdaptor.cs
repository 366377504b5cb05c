namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Permission.
    /// </summary>
    public interface IRoleDefinitionAdaptor
    {
        /// <summary>
        /// Gets BasePermissions value for the RoleDefinition object.
        /// </summary>
        IBasePermissionsAdaptor BasePermissions { get; }
    }
}
