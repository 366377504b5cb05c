namespace Mfiles.SharePoint.Connector.Core.HelperClasses
{
    /// <summary>
    /// Ordered from least to most data requested.
    /// </summary>
    public enum PropertyRequestLevel
    {
        None,
        OnlyDisplayName,
        AllWithoutPermissions,
        AllIncludingPermissions,
        // Other names callers use for the members above.
        Minimum = OnlyDisplayName,
        Permissions = AllIncludingPermissions
    }
}
