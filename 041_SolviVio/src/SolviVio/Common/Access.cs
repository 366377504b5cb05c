/*
 * Builds per-user or per-group permission records for M-Files vault structures and reports what
 * access an object version gives. Accessibility reduces one AccessControlList to read, edit and
 * change-permission flags for a single user or group. The StructureAccess subclasses take the ACL
 * from an object type, class, property definition or named ACL and store that record in a Users or
 * Groups dictionary keyed by ID. ObjVerExPermissions first combines the automatic components of
 * the version's named ACL and its own ACL into five flags, then picks the cached structure records
 * for the version's type, class and properties. Permission lookups return true when no record
 * exists.
 */
namespace SolviVio.Common
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Permission Cache.
    /// </summary>
    [Obsolete("This class will be removed.")]
    public class Accessibility
    {
        /// <summary>
        /// Scans every entry of the ACL for one whose ID and group-ness match the given user or
        /// group, and copies that entry's three permissions. The loop does not stop at a match, so
        /// when several entries match, the last one wins.
        /// </summary>
        internal Accessibility(int structureID, MFilesAPI.AccessControlList acl, MFilesAPI.UserOrUserGroupID userOrGroup)
        {
            // All three flags start true, so a user or group with no matching entry is reported as
            // having full access.
            this.CanEdit = this.CanChangePermissions = this.CanRead = true;
            StructureID = structureID;
            UserOrUserGroup = userOrGroup;
            UserOrGroupID = userOrGroup.UserOrGroupID;
            foreach (MFilesAPI.AccessControlEntry accessControlEntry in acl)
            {
                switch (userOrGroup.UserOrGroupType)
                {
                    case MFilesAPI.MFUserOrUserGroupType.MFUserOrUserGroupTypeUserAccount:
                    case MFilesAPI.MFUserOrUserGroupType.MFUserOrUserGroupTypeExternalUserOrGroup:
                    case MFilesAPI.MFUserOrUserGroupType.MFUserOrUserGroupTypeRoleMember:
                        // User accounts, external users and role members match only non-group
                        // entries with the same ID. A group entry with an equal numeric ID is
                        // ignored.
                        if (accessControlEntry.IsGroup == false && accessControlEntry.UserOrGroupID == userOrGroup.UserOrGroupID)
                        {
                            CanRead = accessControlEntry.ReadPermission == MFilesAPI.MFPermission.MFPermissionAllow;
                            CanEdit = accessControlEntry.EditPermission == MFilesAPI.MFPermission.MFPermissionAllow;
                            CanChangePermissions =
                                      accessControlEntry.ChangePermissionsPermission == MFilesAPI.MFPermission.MFPermissionAllow;
                        }

                        break;
                    case MFilesAPI.MFUserOrUserGroupType.MFUserOrUserGroupTypeUserGroup:
                        if (accessControlEntry.IsGroup && accessControlEntry.UserOrGroupID == userOrGroup.UserOrGroupID)
                        {
                            CanRead = accessControlEntry.ReadPermission == MFilesAPI.MFPermission.MFPermissionAllow;
                            CanEdit =   accessControlEntry.EditPermission == MFilesAPI.MFPermission.MFPermissionAllow;
                            CanChangePermissions = accessControlEntry.ChangePermissionsPermission == MFilesAPI.MFPermission.MFPermissionAllow;
                        }

                        break;
                    default:
                        // Any other user-or-group type throws here, but only when the ACL has at
                        // least one entry; with an empty ACL the constructor ends with all flags
                        // still true.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public int StructureID { get; private set; }

        private MFilesAPI.UserOrUserGroupID UserOrUserGroup { get; set; }

        public int UserOrGroupID { get; private set; }

        public bool CanRead { get; private set; }

        public bool CanEdit { get; private set; }

        public bool CanChangePermissions { get; private set; }
    }

    /// <summary>
    /// A general permission context.
    /// </summary>
    [Obsolete("This class will be removed.")]
    public abstract class StructureAccess
    {
        protected StructureAccess(MFilesAPI.UserOrUserGroupID userOrUserGroup)
        {
            // The two dictionaries are keyed by user or group ID and hold at most one
            // Accessibility per ID for this structure.
            Users = new ConcurrentDictionary<int, Accessibility>();
            Groups = new ConcurrentDictionary<int, Accessibility>();
            SetGroupFlag(userOrUserGroup);
        }

        private void SetGroupFlag(MFilesAPI.UserOrUserGroupID id)
        {
            IsGroup = id.UserOrGroupType == MFilesAPI.MFUserOrUserGroupType.MFUserOrUserGroupTypeRoleMember ||
                      id.UserOrGroupType == MFilesAPI.MFUserOrUserGroupType.MFUserOrUserGroupTypeExternalUserOrGroup ||
                      id.UserOrGroupType == MFilesAPI.MFUserOrUserGroupType.MFUserOrUserGroupTypeUserAccount;
        }

        /// <summary>
        /// Needs ACL and StructureID to be set first, which is why each subclass constructor
        /// assigns them before calling this. When ACL is null, nothing is added and the Can*
        /// methods fall back to true.
        /// </summary>
        protected internal void AddEntry(MFilesAPI.UserOrUserGroupID userOrUserGroup)
        {
            if (ACL != null)
            {
                var permissions = new Accessibility(this.StructureID, ACL, userOrUserGroup);
                // Group IDs go to Groups and all other types go to Users. TryAdd keeps the first
                // record if the same ID is added twice.
                if (userOrUserGroup.UserOrGroupType == MFilesAPI.MFUserOrUserGroupType.MFUserOrUserGroupTypeUserGroup)
                    Groups.TryAdd(userOrUserGroup.UserOrGroupID, permissions);
                else
                    Users.TryAdd(userOrUserGroup.UserOrGroupID, permissions);
            }
        }

        private bool IsGroup { get; set; }

        protected MFilesAPI.AccessControlList ACL { get; set; }

        public int StructureID { get; protected set; }

        public ConcurrentDictionary<int, Accessibility> Users { get; private set; }

        public ConcurrentDictionary<int, Accessibility> Groups { get; private set; }

        /// <summary>
        /// Picks the dictionary by the caller's type, then returns the stored flag. Example: a user
        /// with ID 7 and no entry in Users gets true, even if Groups holds a record for ID 7.
        /// </summary>
        public bool CanRead(MFilesAPI.UserOrUserGroupID permissionContext)
        {
            if (permissionContext.UserOrGroupType == MFilesAPI.MFUserOrUserGroupType.MFUserOrUserGroupTypeUserGroup)
            {
                if (Groups.ContainsKey(permissionContext.UserOrGroupID))
                    return Groups[permissionContext.UserOrGroupID].CanRead;
            }
            else
            {
                if (Users.ContainsKey(permissionContext.UserOrGroupID))
                    return Users[permissionContext.UserOrGroupID].CanRead;
            }

            return true;
        }

        /// <summary>
        /// Same lookup as CanRead, returning the edit flag, with true when the ID is absent.
        /// </summary>
        public bool CanEdit(MFilesAPI.UserOrUserGroupID permissionContext)
        {
            if (permissionContext.UserOrGroupType == MFilesAPI.MFUserOrUserGroupType.MFUserOrUserGroupTypeUserGroup)
            {
                if (Groups.ContainsKey(permissionContext.UserOrGroupID))
                    return Groups[permissionContext.UserOrGroupID].CanEdit;
            }
            else
            {
                if (Users.ContainsKey(permissionContext.UserOrGroupID))
                    return Users[permissionContext.UserOrGroupID].CanEdit;
            }

            return true;
        }

        /// <summary>
        /// Same lookup as CanRead, returning the change-permissions flag, with true when the ID is
        /// absent.
        /// </summary>
        public bool CanChangePermissions(MFilesAPI.UserOrUserGroupID permissionContext)
        {
            if (permissionContext.UserOrGroupType == MFilesAPI.MFUserOrUserGroupType.MFUserOrUserGroupTypeUserGroup)
            {
                if (Groups.ContainsKey(permissionContext.UserOrGroupID))
                    return Groups[permissionContext.UserOrGroupID].CanChangePermissions;
            }
            else
            {
                if (Users.ContainsKey(permissionContext.UserOrGroupID))
                    return Users[permissionContext.UserOrGroupID].CanChangePermissions;
            }

            return true;
        }
    }

    /// <summary>
    /// Permission Context Class for an Object Type.
    /// </summary>
    [Obsolete("This class will be removed.")]
    public class ObjectAccess : StructureAccess
    {
        public ObjectAccess(MFilesAPI.ObjType ot, MFilesAPI.UserOrUserGroupID userOrUserGroup)
        :base(userOrUserGroup)
        {
            // StructureID and ACL must be assigned before AddEntry, because the new Accessibility
            // copies StructureID and AddEntry skips a null ACL.
            StructureID = ot.ID;
            ACL = ot.AccessControlList;
            AddEntry(userOrUserGroup);
        }
    }

    /// <summary>
    /// Permission Context Class for a Class.
    /// </summary>
    [System.Obsolete("This class will be removed.")]
    public class ClassAccess : StructureAccess
    {
        public ClassAccess(MFilesAPI.ObjectClass oc, MFilesAPI.UserOrUserGroupID userOrUserGroup)
            : base(userOrUserGroup)
        {
            StructureID = oc.ID;
            ACL = oc.AccessControlList;
            AddEntry(userOrUserGroup);
        }
    }

    /// <summary>
    /// Permission Context Class for a Property.
    /// </summary>
    [System.Obsolete("This class will be removed.")]
    public class PropertyAccess : StructureAccess
    {
        /// <summary>
        /// Kept only so ToString can show the definition's name and ID.
        /// </summary>
        private MFilesAPI.PropertyDef PropertyDef { get; set; }

        public PropertyAccess(MFilesAPI.PropertyDef pd, MFilesAPI.UserOrUserGroupID userOrUserGroup)
            : base(userOrUserGroup)
        {
            PropertyDef = pd;
            StructureID = pd.ID;
            ACL = pd.AccessControlList;
            AddEntry(userOrUserGroup);
        }

        public override string ToString()
        {
            // Produces text such as "Name => 25 - ", with the trailing separator left as is.
            return $@"{PropertyDef.Name} => {PropertyDef.ID} - ";
        }
    }

    /// <summary>
    /// Permission Context Class for a Named ACL.
    /// </summary>
    [System.Obsolete("This class will be removed.")]
    public class NamedACLAccess : StructureAccess
    {
        /// <summary>
        /// Kept only so ToString can show the named ACL's name and ID.
        /// </summary>
        private MFilesAPI.NamedACL NamedACL { get; set; }

        public NamedACLAccess(MFilesAPI.NamedACL nacl, MFilesAPI.UserOrUserGroupID userOrUserGroup)
            : base(userOrUserGroup)
        {
            NamedACL = nacl;
            StructureID = nacl.ID;
            ACL = nacl.AccessControlList;
            AddEntry(userOrUserGroup);
        }

        public override string ToString()
        {
            return $@"{NamedACL.Name} => {NamedACL.ID} - ";
        }
    }

    /// <summary>
    /// Object ObjVerEx Access.
    /// </summary>
    [System.Obsolete("This class will be removed.")]
    public class ObjVerExPermissions
    {
        /// <summary>
        /// Effective flags built from the automatic ACL components. They start true and can only
        /// turn false.
        /// </summary>
        public bool CanAttachObject { get; private set; }

        public bool CanRead { get; private set; }

        public bool CanEdit { get; private set; }

        public bool CanChangePermissions { get; private set; }

        public bool CanDelete { get; private set; }

        public ObjVerEx ObjVerEx { get; private set; }

        public bool IsGroup { get; private set; }

        public int UserOrGroupID { get; private set; }

        /// <summary>
        /// Cached type-level record for this user or group; null when the cache has no entry for
        /// the version's type.
        /// </summary>
        public Accessibility Object { get; private set; }

        public Accessibility Class { get; private set; }

        /// <summary>
        /// One cached record for each property value whose definition appears in the cache, in
        /// property order.
        /// </summary>
        public List<Accessibility> Properties { get; private set; }

        /// <summary>
        /// A group ID type maps to isGroup = true; every other type is treated as a user.
        /// </summary>
        public ObjVerExPermissions(ObjVerEx objVerEx, MFilesAPI.UserOrUserGroupID userOrGroupID)
            : this(objVerEx, userOrGroupID.UserOrGroupID, userOrGroupID.UserOrGroupType == MFilesAPI.MFUserOrUserGroupType.MFUserOrUserGroupTypeUserGroup)
        {
        }


        public ObjVerExPermissions(ObjVerEx objVerEx, int userOrGroupID, bool isGroup)
        {
            // The vault object has to implement IAccessCache; otherwise the cast throws
            // InvalidCastException. The returned cache supplies the Objects, Classes and
            // Properties collections used by the filters.
            var details = ((IAccessCache)objVerEx.Vault).GetCache(objVerEx.Vault);
            // Set to true before processing, so a component that yields no entry leaves a flag
            // allowed.
            this.CanEdit = this.CanRead = this.CanDelete = this.CanAttachObject = this.CanChangePermissions = true;

            this.ObjVerEx = objVerEx;
            this.IsGroup = isGroup;
            this.UserOrGroupID = userOrGroupID;
            this.Properties = new List<Accessibility>();

            //Get Object Version Permissions
            ProcessObjectVersionPermissions(ObjVerEx.Permissions);

            //Filter for the chosen group
            if (this.IsGroup)
                this.FilterGroup(details);
            else
                this.FilterUser(details);
        }

        /// <summary>
        /// Gets Object Version Access.
        /// </summary>
        /// <param name="ovPermissions"></param>
        private void ProcessObjectVersionPermissions(MFilesAPI.ObjectVersionPermissions ovPermissions)
        {
            // The named ACL's list is processed before the version's own list. Because flags only
            // move from true to false, this order does not change the result.
            if (ovPermissions.NamedACL != null)
                ProcessNACL(ovPermissions.NamedACL);
            if (ovPermissions.AccessControlList != null)
                ProcessACL(ovPermissions.AccessControlList);
        }

        /// <summary>
        /// Gets Named ACL Access.
        /// </summary>
        /// <param name="nacl"></param>
        private void ProcessNACL(MFilesAPI.NamedACL nacl)
        {
            if (nacl.AccessControlList != null)
                ProcessACL(nacl.AccessControlList);
        }

        /// <summary>
        /// Process Access Control List.
        /// </summary>
        /// <param name="acl"></param>
        private void ProcessACL(MFilesAPI.AccessControlList acl)
        {
            // Only AutomaticComponents are read; other parts of the list do not affect the flags.
            if (acl.AutomaticComponents != null)
                ProcessComponents(acl.AutomaticComponents);
        }

        /// <summary>
        /// Process Access List Components.
        /// </summary>
        /// <param name="componentContainer"></param>
        private void ProcessComponents(MFilesAPI.AccessControlListComponentContainer componentContainer)
        {
            if (componentContainer is null)
            {
                return;
            }

            foreach (MFilesAPI.AccessControlListComponentKey key in componentContainer.GetKeys())
            {
                MFilesAPI.AccessControlListComponent component = componentContainer.At(key);
                try
                {
                    // The lookup is inside the try, so a component that throws for this user or
                    // group is skipped and leaves the flags unchanged.
                    MFilesAPI.AccessControlEntryData accessControlEntryData = component.GetACEByUserOrGroupID(this.UserOrGroupID, this.IsGroup);
                    // Each flag is updated only while it is still true, so the result is a logical
                    // AND across components. Example: if one component allows edit and the next
                    // denies it, CanEdit ends false, and a later allow cannot restore it.
                    if (this.CanAttachObject)
                    {
                        this.CanAttachObject = accessControlEntryData.AttachObjectsPermission ==
                                               MFilesAPI.MFPermission.MFPermissionAllow;
                    }
                    
                    if (this.CanChangePermissions)
                    {
                        this.CanChangePermissions = accessControlEntryData.ChangePermissionsPermission ==
                                                    MFilesAPI.MFPermission.MFPermissionAllow;
                    }
                    
                    if (this.CanDelete)
                    {
                        this.CanDelete = accessControlEntryData.DeletePermission ==
                                         MFilesAPI.MFPermission.MFPermissionAllow;
                    }
                    
                    if (this.CanEdit)
                    {
                        this.CanEdit = accessControlEntryData.EditPermission ==
                                       MFilesAPI.MFPermission.MFPermissionAllow;
                    }
                    
                    if (this.CanRead)
                    {
                        this.CanRead = accessControlEntryData.ReadPermission ==
                                       MFilesAPI.MFPermission.MFPermissionAllow;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Uses the Users dictionaries. SingleOrDefault throws InvalidOperationException if the
        /// cache holds two structures with the same ID.
        /// </summary>
        private void FilterUser(AccessCache cache)
        {
            ObjectAccess objectAccess = cache.Objects.SingleOrDefault(o => o.StructureID == this.ObjVerEx.Type);
            if (objectAccess != null)
            {
                // The indexer throws KeyNotFoundException when no record was stored for this user,
                // for example when the type's ACL was null during caching.
                this.Object = objectAccess.Users[this.UserOrGroupID];
            }

            ClassAccess classAccess = cache.Classes.SingleOrDefault(c => c.StructureID == this.ObjVerEx.Class);
            if (classAccess != null)
            {
                this.Class = classAccess.Users[this.UserOrGroupID];
            }
            
            // Properties with no cached definition are skipped silently. A definition that is
            // cached without a record for this user throws, as above.
            foreach (MFilesAPI.PropertyValue propertyValue in this.ObjVerEx.Properties)
            {
                PropertyAccess propertyAccess = cache.Properties.SingleOrDefault(p => p.StructureID == propertyValue.PropertyDef);
                if (propertyAccess != null)
                {
                    this.Properties.Add(propertyAccess.Users[this.UserOrGroupID]);
                }
            }
        }

        /// <summary>
        /// Mirrors FilterUser but reads the Groups dictionaries, so records stored under Users are
        /// never consulted for a group.
        /// </summary>
        private void FilterGroup(AccessCache cache)
        {
            ObjectAccess objectAccess = cache.Objects.SingleOrDefault(o => o.StructureID == this.ObjVerEx.Type);
            if (objectAccess != null)
            {
                this.Object = objectAccess.Groups[this.UserOrGroupID];
            }

            ClassAccess classAccess = cache.Classes.SingleOrDefault(c => c.StructureID == this.ObjVerEx.Class);
            if (classAccess != null)
            {
                this.Class = classAccess.Groups[this.UserOrGroupID];
            }
            
            foreach (MFilesAPI.PropertyValue propertyValue in this.ObjVerEx.Properties)
            {
                PropertyAccess propertyAccess = cache.Properties.SingleOrDefault(p => p.StructureID == propertyValue.PropertyDef);
                if (propertyAccess != null)
                {
                    this.Properties.Add(propertyAccess.Groups[this.UserOrGroupID]);
                }
            }
        }

        /// <summary>
        /// With excludeHeader true, returns the report without the key legend. With false, returns
        /// exactly what ToString() gives.
        /// </summary>
        public string ToString(bool excludeHeader)
        {
            if (excludeHeader)
            {
                // Builds one line per property record, with the definition ID padded to width 4
                // (25 becomes "  25") and ✔ or X for read, edit and change permissions.
                string propertyString = this.Properties.Aggregate(string.Empty, (current, accessibility) => current + string.Format("\n\t- PD = {0} : {1}-{2}-{3}", accessibility.StructureID.ToString().PadLeft(4, ' '), accessibility.CanRead ? "✔" : "X", accessibility.CanEdit ? "✔" : "X", accessibility.CanChangePermissions ? "✔" : "X"));

                // A null Object or Class record shows as X-X-X, because the null-conditional
                // comparison with true yields false. Trim removes the leading and trailing
                // whitespace of the report.
                return $@"-Access Report-
{(this.IsGroup ? "Group" : "User")}: ID = {this.UserOrGroupID}
Object: {this.ObjVerEx.ToString(true)}

- OT = {this.ObjVerEx.Type} : {(this.Object?.CanRead == true ? "✔" : "X")}-{(this.Object?.CanEdit == true ? "✔" : "X")}-{(this.Object?.CanChangePermissions == true ? "✔" : "X")}
- OC = {this.ObjVerEx.Class} : {(this.Class?.CanRead == true ? "✔" : "X")}-{(this.Class?.CanEdit == true ? "✔" : "X")}-{(this.Class?.CanChangePermissions == true ? "✔" : "X")}{propertyString}".Trim();
            }

            return this.ToString();
        }

        /// <summary>
        /// The full report adds a two-line legend before the same body that ToString(true)
        /// produces.
        /// </summary>
        public override string ToString()
        {
            string propertyString = this.Properties.Aggregate(string.Empty, (current, accessibility) => current + string.Format("\n\t- PD = {0} : {1}-{2}-{3}", accessibility.StructureID.ToString().PadLeft(4, ' '), accessibility.CanRead ? "✔" : "X", accessibility.CanEdit ? "✔" : "X", accessibility.CanChangePermissions ? "✔" : "X"));

            // The Can* flags combined from ACL components, including CanDelete and
            // CanAttachObject, are not shown. Only the cached type, class and property records
            // appear.
            return$@"Key: ✔ = Yes ... X = No
Type : Read-Edit-ChangePermissions

-Access Report-
{(this.IsGroup ? "Group" : "User")}: ID = {this.UserOrGroupID}
Object: {this.ObjVerEx.ToString(true)}

- OT = {this.ObjVerEx.Type} : {(this.Object?.CanRead == true ? "✔" : "X")}-{(this.Object?.CanEdit == true ? "✔" : "X")}-{(this.Object?.CanChangePermissions == true ? "✔" : "X")}
- OC = {this.ObjVerEx.Class} : {(this.Class?.CanRead == true ? "✔" : "X")}-{(this.Class?.CanEdit == true ? "✔" : "X")}-{(this.Class?.CanChangePermissions == true ? "✔" : "X")}{propertyString}".Trim();
        }
    }
}
