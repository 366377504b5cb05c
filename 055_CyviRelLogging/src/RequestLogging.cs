/*
 * Extension methods that flatten a connector data request into one log-friendly line. For object
 * version, folder and user requests they read the Usage setting of each sub-request; for folder
 * contents they report the two result limits.
 */
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Logging
{
  public static class RequestLogging
  {
    /// <summary>
    /// The text lists Location first, although ObjectVersionInfo is read first. Each sub-request is
    /// dereferenced without a null check, so a null member throws NullReferenceException.
    /// </summary>
    public static string DetailsToString( this ObjectVersionDataRequest request )
    {
      var infoUsage = request.ObjectVersionInfo.Usage;
      var locationUsage = request.Location.Usage;
      var permissionsUsage = request.Permissions.Usage;
      var propertiesUsage = request.Properties.Usage;

      return $"Request details - Location: {locationUsage} - Info: {infoUsage} - Permissions: {permissionsUsage} - Properties: {propertiesUsage}";
    }

    public static string DetailsToString( this FolderDataRequest request )
    {
      var folderInfo = request.FolderInfo.Usage;
      var objectData = request.ObjectData.Usage;
      var folderPermissions = request.Permissions.Usage;

      return $"Request details - Object data: {objectData} - Info: {folderInfo} - Permissions: {folderPermissions}";
    }

    public static string DetailsToString( this UserDataRequest request )
    {
      var associationUsage = request.AssociationProperties.Usage;
      var membershipsUsage = request.Memberships.Usage;
      var userInfoUsage = request.UserInfo.Usage;

      return $"Request details - Memberships: {membershipsUsage} - Association Properties: {associationUsage} - User Info: {userInfoUsage}";
    }

    /// <summary>
    /// Unlike the other overloads, this has no "Request details" prefix and reports result limits
    /// rather than usages.
    /// </summary>
    public static string DetailsToString( this FolderContentsRequest request )
    {
      return $"Max folders to return: {request.MaxFolderResultsCount} - Max objects to return: {request.MaxObjectResultsCount}";
    }
  }
}
