namespace CyviRel.Common.Types
{
    using Attributes;
    using System.Runtime.Serialization;

    /// <summary>
    /// Holds information about whether a particular object version can be seen by the current user.
    /// </summary>
    [DataContract(IsReference = true)]
    [NativeType("CMF_VersionVisibilityCheckResult")]
    public class VersionVisibilityCheckResult : IHasObjID, IHasExternalRepositoryID
    {
        /// <summary>
        /// The object version to be tested for visibility. 
        /// </summary>
        [NativeMember]
        [DataMember(Name = "objVer")]
        public ObjVer ObjVer { get; set; }

        /// <summary>
        /// Presents whether or not the version given in <see cref="ObjVer"/> is visible under the current security configuration.
        /// </summary>
        [NativeMember]
        [DataMember(Name = "isVersionVisible")]
        public bool VersionVisible { get; set; }

        /// <summary>
        /// If <see cref="VersionVisible"/> is false, then this contains the latest visible version under the current security configuration.
        /// </summary>
        [NativeMember(IsPointer = true)]
        [DataMember(Name = "latestVisibileVersion")]
        public ObjectVersionEx LatestVisibleVersion { get; set; }


        /// <summary>
        /// Gets the object ID part of the object version id.
        /// </summary>
        [NativeMember(Ignore = true)]
        public ObjID ObjID
        {
            // Conversion from ObjVer to ObjID depends on an implicit conversion defined on ObjVer;
            // when ObjVer is null, whether this throws or yields null depends on that conversion.
            get { return this.ObjVer; }
        }

        /// <summary>
        /// Gets the external ID part of the object version id.
        /// </summary>
        [NativeMember(Ignore = true)]
        public ExternalRepositoryID ExternalRepositoryID
        {
            // Same conversion pattern as ObjID, here producing the external repository identifier.
            get { return this.ObjVer; }
        }
    }
}
