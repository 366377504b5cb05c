using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Contains an item in the list.
    /// More info: https://docs.microsoft.com/en-us/previous-versions/office/sharepoint-csom/ee567593(v=office.15)
    /// </summary>
    public interface IListItemAdaptor
    {
        /// <summary>
        /// Gets a value that specifies the display name for the list item.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Gets field values of this list item.
        /// </summary>
        IDictionary<string, IFieldValueAdaptor> FieldValues { get; }

        /// <summary>
        /// Gets list of role assignments.
        /// </summary>
        List<IRoleAssignmentAdaptor> RoleAssignments { get; }

        /// <summary>
        /// Gets the effective permissions (IBasePermissions) on an object for the user with the specified login name.
        /// </summary>
        /// <param name="loginName">Login name of user (in SharePoint domain e.g. i:0#.w|SSPI\Administrator)</param>
        /// <returns>An IBasePermissions object that represents the effective permissions for the user with the specified login name.</returns>
        IBasePermissionsAdaptor GetUserEffectivePermissions(string loginName);

        /// <summary>
        /// Loads user effective permissions.
        /// Operation is required before calling the GetUserEffectivePermissions.
        /// </summary>
        void LoadUserEffectivePermissions(string loginName);

        /// <summary>
        /// Prepares the list item for getting isHidden value per user details.
        /// </summary>
        void SetUpForGettingItemVisibilityToUser();

        /// <summary>
        /// Gets a Boolean value that specifies whether the list item is visible to the current user.
        /// </summary>
        /// <returns>true if the list item is visible; otherwise, false.</returns>
        bool GetIsVisibleToCurrentUserResult();

        /// <summary>
        /// This operation system updates a ListItem with the specified List Service Web service method, UpdateListItems.
        /// </summary>
        void Update();

        /// <summary>
        /// Gets a Boolean value that specifies whether the list item is hidden.
        /// </summary>
        bool IsHidden { get; }
    }
}
