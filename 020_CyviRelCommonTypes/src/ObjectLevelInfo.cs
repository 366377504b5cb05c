using CyviRel.Common.Types.Attributes;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types
{
    /// <summary>
    /// Contains some extra information available only on object level.
    /// See <see cref="ObjectVersionEx"/> for some other object-level information.
    /// </summary>
    [DataContract]
    [NativeType("CMF_ObjectLevelInfo")]
    public class ObjectLevelInfo : IHasObjID, IHasExternalRepositoryID
    {
        /// <summary>
        /// Identity of the object.
        /// </summary>
        [NativeMember(Ignore = true)]
        public ExternalRepositoryID ExternalRepositoryID
        {
            // A view of ObjID for callers that only need the external repository part. It is the
            // same instance, not a copy.
            get
            {
                // Relies on ObjID deriving from ExternalRepositoryID; this is an implicit upcast.
                return this.ObjID;
            }
        }

        /// <summary>
        /// Identity of the object.
        /// </summary>
        public ObjID ObjID { get; set; } = new ObjID();

        /// <summary>
        /// Specifies whether this object comes from an external repository.
        /// </summary>
        public ExtIdStatus ExtIDStatus { get; set; }

        /// <summary>
        /// External identity, if the object represents an external repository object.
        /// </summary>
        [NativeMember(Type = "wchar_t*")]
        public string ExtID { get; set; }

        /// <summary>
        /// Specifies who has the object checked out presently, zero for
        /// no checkout.
        /// </summary>
        public int CheckedOutTo { get; set; }

        /// <summary>
        /// Specifies who has the object checked out presently, null for
        /// no checkout.
        /// </summary>
        [NativeMember(Name = "CheckedOutTo", Type = "wchar_t*")]
        public string CheckedOutToUserName { get; set; }

        /// <summary>
        /// Specifies the host name from where the object has been checked out, null for
        /// no checkout. May in some cases be null even if the object is checked out.
        /// </summary>
        [NativeMember(Type = "wchar_t*")]
        public string CheckedOutToHostName { get; set; }

        /// <summary>
        /// Specifies the version that has been checked out. May be
        /// null if not known. 
        /// </summary>
        public ObjVerVersion CheckedOutVersion { get; set; } = new ObjVerVersion();

        /// <summary>
        /// Specifies at which time from the server start moment the object has
        /// been checked out , zero for no checkout.
        /// </summary>
        [NativeMember(Type = "FILETIME")]
        public DateTime CheckedOutAt { get; set; }

        /// <summary>
        /// Specifies the latest checked in version of the object
        /// </summary>
        public ObjVerVersion LatestCheckedInVersion { get; set; } = new ObjVerVersion();

        /// <summary>
        /// Specifies whether the object exists in the deleted folder only.
        /// </summary>
        [NativeMember(FieldName = "objflags")]
        public ItemFlags ItemFlags { get; } = new ItemFlags();

        /// <summary>
        /// Specifies when the object was created from the server start moment
        /// </summary>
        [NativeMember(Type = "FILETIME")]
        public DateTime Created { get; set; }

        /// <summary>
        /// Specifies when the object was accessed by the user of this session
        /// from the server start moment
        /// </summary>
        [NativeMember(Type = "FILETIME")]
        public DateTime AccessedByMe { get; set; }

        /// <summary>
        /// Specifies the object identifier
        /// </summary>
        public Guid Object { get; set; } = Guid.Empty;

        /// <summary>
        /// Specifies in which repository the object has been originally created, or Guid.Empty if unknown
        /// </summary>
        public Guid OriginalVault { get; set; } = Guid.Empty;

        /// <summary>
        /// Specifies a neutral object ID before statemachine and with permission override properties if any.
        /// </summary>
        [NativeMember(Name = "OriginalObjID")]
        public ObjID OriginalObjID { get; set; } = new ObjID();

        /// <summary>
        /// The view which is used makes this object visible in the user interface. Computed on a
        /// best-effort basis, intended for optimistic usage.
        /// </summary>
        [NativeMember(Name = "AssociatedViewID", IsPointer = true)]
        public ItemID AssociatedViewID { get; set; }

        /// <summary>
        /// Specifies the icon identifier of the object, null if not available
        /// </summary>
        [NativeMember(Type = "wchar_t*")]
        public string IconID {get;set;}

        /// <summary>
        /// The view which should be used to display this object, if this object allows primary views.
        /// Computed on a best-effort basis, intended for optimistic usage.
        /// </summary>
        [NativeMember(Name = "PrimaryViewID", IsPointer = true)]
        public ItemID PrimaryViewID { get; set; }

        /// <summary>
        /// Capabilities to manage the object and its files, bit array.
        /// </summary>
        [NativeMember(FieldName = "objectCapabilities")]
        public ObjectCapabilityFlags ObjectCapabilityFlags { get; set; } = new ObjectCapabilityFlags();
    }
}
