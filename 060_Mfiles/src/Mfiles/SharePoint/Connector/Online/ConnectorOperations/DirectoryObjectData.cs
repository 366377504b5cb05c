/*
 * Wraps one Microsoft Graph directory object together with optional lists of its members and
 * owners, which can be filled in or replaced after construction. The Has flags treat a null list
 * and an empty list alike as not loaded, and GraphClient uses them to decide whether to fetch the
 * lists.
 */
using System.Collections.Generic;
using Microsoft.Graph;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    public class DirectoryObjectData
    {
        public DirectoryObject DirectoryObject { get; }
        public ICollection<DirectoryObject> Members { get; set; }
        public bool HasMembers => Members != null && Members.Count > 0;
        public ICollection<DirectoryObject> Owners { get; set; }
        public bool HasOwners => Owners != null && Owners.Count > 0;

        public DirectoryObjectData(DirectoryObject directoryObject, ICollection<DirectoryObject> members = null, ICollection<DirectoryObject> owners = null)
        {
            DirectoryObject = directoryObject ?? throw new System.ArgumentNullException(nameof(directoryObject));
            Members = members;
            Owners = owners;
        }
    }
}
