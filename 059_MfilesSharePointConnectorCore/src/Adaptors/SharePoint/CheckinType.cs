namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Type of check-in for a document library file.
    /// </summary>
    public enum CheckinType
    {
        /// <summary>
        /// Checks in a minor version.
        /// </summary>
        MinorCheckIn = 0,
        /// <summary>
        /// Checks in a major version.
        /// </summary>
        MajorCheckIn = 1,
        /// <summary>
        /// Checks in by overwriting the current version.
        /// </summary>
        OverwriteCheckIn = 2,
    }
}
