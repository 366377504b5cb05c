using System;
using System.Linq;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
    /// <summary>
    /// Provides information about an object's version.
    /// </summary>
    [NativeType("CMF_ObjectVersion")]
    public class ObjectVersion
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ObjectVersion()
        {
        }

        /// <summary>
        /// Clone constructor. This shallow copies the object (arrays themselves are not cloned).
        /// </summary>
        /// <param name="objectVersion">The object version.</param>
        public ObjectVersion(ObjectVersion objectVersion)
        {
            // Shallow copy. Version, Files, flags, BaseProperties and PrimaryFile are shared with
            // the source instance.
            this.Version = objectVersion.Version;
            this.VersionDisplayName = objectVersion.VersionDisplayName;
            this.Title = objectVersion.Title;
            this.SingleFile = objectVersion.SingleFile;
            this.HasDocRelationshipsFromThis = objectVersion.HasDocRelationshipsFromThis;
            this.HasDocRelationshipsToThis = objectVersion.HasDocRelationshipsToThis;
            this.HasAssignmentsForThis = objectVersion.HasAssignmentsForThis;
            this.LastModified = objectVersion.LastModified;
            // Files and ObjectVersionFlags have no setter, so these assignments compile only
            // inside a constructor. The copy shares the source's collection and flags.
            this.Files = objectVersion.Files;
            this.ObjectVersionFlags = objectVersion.ObjectVersionFlags;
            this.Class = objectVersion.Class;
            this.VersionGuid = objectVersion.VersionGuid;
            this.BaseProperties = objectVersion.BaseProperties;
            this.PrimaryFile = objectVersion.PrimaryFile;
        }

        /// <summary>
        /// Internal version number of this version, starts from zero
        /// </summary>
        public ObjVerVersion Version { get; set; } = new ObjVerVersion();

        /// <summary>
        /// Name or alias of this version.
        /// </summary>
        public string VersionDisplayName { get; set; }

        /// <summary>
        /// Title of the object version.
        /// </summary>
        public string Title { get; set; }

        #region ObjVerEx StatusFlags
        /// <summary>
        /// Describes whether there are any files in this object version at all.
        /// </summary>
        public bool SingleFile { get; set; }

        /// <summary>
        /// Whether this object has relationships
        /// </summary>
        public bool HasDocRelationshipsFromThis { get; set; }

        /// <summary>
        /// Whether there are relationships to other belonging to this document
        /// </summary>
        public bool HasDocRelationshipsToThis { get; set; }

        /// <summary>
        /// Whether this document has assignments
        /// </summary>
        public bool HasAssignmentsForThis { get; set; }
        #endregion

        /// <summary>
        /// Last modified time of this object version
        /// </summary>
        [NativeMember(Type = "FILETIME")]
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Class of this object version
        /// </summary>
        public int Class { get; set; }

        /// <summary>
        /// Object version GUID, or Guid.Empty if it does not exist. This usually happens when an external repository
        /// does not have a GUID concept. This property is mostly for internal user and recommended to
        /// keep it uninitialized if not used.
        /// </summary>
        [NativeMember(Name = "Version")]
        public Guid VersionGuid { get; set; }

        /// <summary>
        /// Uninterpreted. This just forms the version data, how its object version file group id and file group index are stored in the database.
        /// </summary>
        [NativeMember(Type = "CMF_File[]")]
        public ObjectFileCollection Files { get; } = new ObjectFileCollection();
        /// <summary>
        /// Has no setter, so the flags instance can be mutated but never replaced from outside.
        /// </summary>
        [NativeMember(FieldName = "objverflags")]
        public ObjectVersionFlags ObjectVersionFlags { get; } = new ObjectVersionFlags();

        /// <summary>
        /// Contains values of the object version properties that reside in the object version table. These
        /// are available when events are trapped that expose a <see cref="CMF_ObjectVersion"/>, like CMFT_GetPropValues.
        /// The other version of objects (<see cref="CMF_ObjectVersionEx"/> receives the object version
        /// properties in its CMF_ObjProps part.
        /// </summary>
        public PropertyValueCollection BaseProperties { get; set; } = new PropertyValueCollection();

        /// <summary>
        /// File identity of the primary file.
        /// </summary>
        [NativeMember(Type = "CMF_FileID")]
        public FileId PrimaryFile { get; set; } = new FileId();
    }

    /// <summary>
    /// Object version interpreted by the server. Class <b>CMF_ObjectVersionEx</b> inherits from
    /// <see cref="CMF_ObjectVersion"/> and adds several members to complete information about an object version.
    /// </summary>
    [NativeType("CMF_ObjectVersionEx", BaseTypeMember = "DocVer")]
    public class ObjectVersionEx : ObjectVersion, IHasObjID, IHasExternalRepositoryID
    {
        /// <summary>
        /// Additional object level information.
        /// </summary>
        [NativeMember(Name = "DocInfo")]
        public ObjectLevelInfo ObjectLevelInfo { get; set; } = new ObjectLevelInfo();

        /// <summary>
        /// Default constructor
        /// </summary>
        public ObjectVersionEx()
        {
        }

        /// <summary>
        /// Constructor for making it up from components. The <paramref name="objectVersion"/> object is content-copied.
        /// </summary>
        /// <param name="objectLevel">Object level information.</param>
        /// <param name="objectVersion">Object version information.</param>
        public ObjectVersionEx(ObjectLevelInfo objectLevel, ObjectVersion objectVersion)
            : base(objectVersion)
        {
            // Complete the object by setting the doc info member
            this.ObjectLevelInfo = objectLevel;
        }

        /// <summary>
        /// Identity of the object.
        /// </summary>
        [NativeMember(Ignore = true)]
        public ExternalRepositoryID ExternalRepositoryID
        {
            // Same instance as ObjectLevelInfo.ObjID. It throws if ObjectLevelInfo has been set to
            // null.
            get
            {
                return this.ObjID;
            }
        }

        /// <summary>
        /// Read-only and taken from ObjectLevelInfo, so this type never holds its own copy of the
        /// identity.
        /// </summary>
        [NativeMember(Ignore = true)]
        public ObjID ObjID
        {
            get
            {
                return this.ObjectLevelInfo.ObjID;
            }
        }

        [NativeMember(Ignore = true)]
        public ObjVer ObjVer
        {
            // A new ObjVer is built on every read, copying the id fields and the version, so
            // changes to the result never flow back.
            get
            {
                return new ObjVer(this.ObjectLevelInfo.ObjID, this.Version);
            }
        }
    }

    /// <summary>
    /// A <see cref="CMF_ObjectVersionEx"/> that also includes property values. This is returned by many methods, like CMFT_GetObjectInfo.
    /// </summary>
    [NativeType("CMF_ObjectVersionExWP", BaseTypeMember = "DocVerEx")]
    public class ObjectVersionExWithProperties : ObjectVersionEx
    {
        /// <summary>
        /// The collection of property values. Maps directly to PropValArr in older object versions.
        /// </summary>
        [NativeMember(Name = "PropValArr")]
        public PropertyValueCollection PropertyValues { get; set; } = new PropertyValueCollection();

        /// <summary>
        /// Access control list.
        /// </summary>
        [NativeMember(Name = "ACL", IsPointer = true)]
        public AccessControlList Acl { get; set; } = new AccessControlList();

        /// <summary>
        /// Contains rights information that applies to the current user regardless of
        /// whether filesystem permission enforcement has been enabled or not. Since M-Files 2017.
        /// </summary>
        [NativeMember(Name = "ObjectPermissionsForClient", IsPointer = true)]
        public ObjectPermissionsForClient ObjectPermissionsForClient { get; set; } = new ObjectPermissionsForClient();

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ObjectVersionExWithProperties()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="source">Source object to copy.</param>
        public ObjectVersionExWithProperties(ObjectVersionExWithProperties source)
            : this(source, source.PropertyValues, source.Acl)
        {
        }

        /// <summary>
        /// A constructor to make it from <paramref name="objectVersion"/>, <paramref name="properties"/>
        /// and <paramref name="acl"/>.
        /// </summary>
        /// <param name="objectVersion">An object version from which to get details from.</param>
        /// <param name="properties">Object properties</param>
        /// <param name="acl">ACL</param>
        public ObjectVersionExWithProperties(ObjectVersionEx objectVersion, PropertyValueCollection properties, AccessControlList acl)
            : base(objectVersion.ObjectLevelInfo, objectVersion)
        {
            // The property collection and ACL are shared with the caller. The client permissions
            // are always reset rather than copied, so even the copy constructor drops the source's
            // permissions.
            this.PropertyValues = properties;
            this.Acl = acl;
            this.ObjectPermissionsForClient = new ObjectPermissionsForClient();
        }
    }

    /// <summary>
    /// Contains most flags that may apply to an object's version. For more details, see MFileAPI.DocFlags enumeration. This class has been expanded over the releases, so some flags are not available in early versions.
    /// </summary>
    [NativeType("OBJVERFLAGS", IsEnum = true)]
    public class ObjectVersionFlags
    {
        /// <summary>
        /// Object version completion status flag. Null before object
        /// version has been checked in. If you know that the object version is
        /// completed, you can ignore the <see cref="IsCompletedByRejecting"/> flag.
        /// </summary>
        [NativeEnumValue("COMPLETED", 0x01)]
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Describes whether this object version has any relationships
        /// </summary>
        [NativeEnumValue(0x02)]
        public bool HasRelatedObjects { get; set; }

        /// <summary>
        /// Completed version by rejecting.
        /// </summary>
        [NativeEnumValue("COMPLETED_BY_REJECTING", 0x04)]
        public bool IsCompletedByRejecting { get; set; }

        /// <summary>
        /// Indicates that this object version has duplicates in the other files in the vault.
        /// Note: Even if the flag is set the answer to the question about whether it really
        /// has duplicates could be NO. Just the state of the object is "has duplicates -flag but actually
        /// no duplicates found". To recalculate the answer call CMFT_GetObjectVersionFileInfos.
        /// </summary>
        [NativeEnumValue(0x08)]
        public bool HasFileDuplicates { get; set; }
    }
}
