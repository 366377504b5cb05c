/*
 * Declares reading external user or group names per connection id, and finding an internal group
 * name by numeric id.
 */
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Online.VaultAccess
{
    public interface IUserGroupCollector
    {
        IEnumerable<string> ReadExternalUsersOrUserGroups(string connectionId);
        string FindInternalUserGroupName(int groupId);
    }
}
