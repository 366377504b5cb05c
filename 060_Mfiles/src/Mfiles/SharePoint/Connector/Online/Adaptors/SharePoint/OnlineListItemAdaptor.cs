/*
 * Adapts a SharePoint ListItem. FieldValues and RoleAssignments are rebuilt from the item on each
 * read. The two permission checks run in two steps. First a Load or SetUp call queues a server
 * request and stores its ClientResult. Then the matching Get call reads that result's Value, which
 * holds data only after the client context has executed the query in between.
 */
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    internal class OnlineListItemAdaptor : IListItemAdaptor
    {
        private ListItem _item;
        /// <summary>
        /// Set by LoadUserEffectivePermissions and read by GetUserEffectivePermissions. It stays
        /// null until the load call runs.
        /// </summary>
        private ClientResult<BasePermissions> _userPermissionsResult;
        /// <summary>
        /// Set by SetUpForGettingItemVisibilityToUser and read by GetIsVisibleToCurrentUserResult.
        /// </summary>
        private ClientResult<bool> _canViewListItems;
        private bool _hasAzureADAwareness;
        private string _siteId;

        public string DisplayName => _item.DisplayName;

        public IDictionary<string, IFieldValueAdaptor> FieldValues
        {
            get
            {
                var result = new Dictionary<string, IFieldValueAdaptor>();

                // Null values are skipped, so a field whose value is null has no key in the
                // result. Any other key maps to an OnlineFieldValueAdaptor.
                foreach (var fieldValue in _item.FieldValues)
                {
                    // Field values that are null are skipped.
                    if (fieldValue.Value != null)
                    {
                        string key = fieldValue.Key;
                        var value = fieldValue.Value;
                        var mfilesFieldValue = new OnlineFieldValueAdaptor(key, value);
                        result[key] = mfilesFieldValue;
                    }
                }

                return result;
            }
        }

        public List<IRoleAssignmentAdaptor> RoleAssignments
        {
            get
            {
                var result = new List<IRoleAssignmentAdaptor>();

                foreach (var roleAssignment in _item.RoleAssignments)
                {
                    result.Add(_hasAzureADAwareness ? new AzureADAwareOnlineRoleAssignmentAdaptor(roleAssignment, _siteId) : (IRoleAssignmentAdaptor)new OnlineRoleAssignmentAdaptor(roleAssignment));
                }

                return result;
            }
        }

        public bool IsHidden => _item.ParentList.Hidden;      

        public OnlineListItemAdaptor(ListItem item, bool hasAzureADAwareness, string siteId)
        {
            _item = item;
            _hasAzureADAwareness = hasAzureADAwareness;
            _siteId = siteId;
        }

        public IBasePermissionsAdaptor GetUserEffectivePermissions(string loginName)
        {
            // The loginName argument is not read here. The result comes from whichever login the
            // last LoadUserEffectivePermissions call queued. Without that call, the field is null
            // and this throws.
            return new OnlineBasePermissionsAdaptor(_userPermissionsResult.Value);
        }

        public void LoadUserEffectivePermissions(string loginName)
        {
            _userPermissionsResult = _item.GetUserEffectivePermissions(loginName);
        }

        public void SetUpForGettingItemVisibilityToUser()
        {
            var viewItems = new BasePermissions();
            viewItems.Set(Microsoft.SharePoint.Client.PermissionKind.ViewListItems);

            // Asks whether the current user holds ViewListItems on the parent web, not on this
            // item.
            _canViewListItems = _item.ParentList.ParentWeb.DoesUserHavePermissions(viewItems);
        }

        public bool GetIsVisibleToCurrentUserResult()
        {
            return _canViewListItems.Value;
        }

        public void Update()
        {
            // Queues the update on the client context. Nothing reaches the server until the
            // context executes its query.
            _item.Update();
        }
    }
}
