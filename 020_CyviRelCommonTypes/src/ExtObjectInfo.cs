using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// An external object with visibility flags and its version info, both read from
	/// ObjectLevelInfo.
	/// </summary>
	[NativeType("CMF_ExtObjectInfo")]
	public class ExtObjectInfo
		: IHasObjID
		, IHasExternalRepositoryID
	{
		/// <summary>
		/// Is the latest object version visible.
		/// </summary>
		[NativeMember(Name="DocumentVisible")]
		public bool ObjectVisible { get; set; }

		/// <summary>
		/// Is the latest object visible.
		/// </summary>
		[NativeMember(Name="LatestVisible")]
		public bool LatestVisible { get; set; }

		/// <summary>
		/// The ID of the object.
		/// </summary>
		[NativeMember(Ignore = true)]
		public ObjID ObjID => this.ObjectLevelInfo.ObjID;

		/// <summary>
		/// The identifier of the external object in the remote repository.
		/// </summary>
		[NativeMember(Ignore = true)]
		public ExternalRepositoryID ExternalRepositoryID => this.ObjectLevelInfo.ObjID;

		/// <summary>
		/// Information about the object.
		/// </summary>
		[NativeMember(Name = "DocLevelInfo")]
		public ObjectLevelInfo ObjectLevelInfo { get; set; } = new ObjectLevelInfo();

		/// <summary>
		/// Information about the latest version of the object.
		/// </summary>
		[NativeMember(Name="ObjVerWPLatest")]
		public ObjectVersionExWithProperties LatestObjectVersionInfo { get; set; } = new ObjectVersionExWithProperties();

		/// <summary>
		/// Information about the original version the object was pulled from.
		/// </summary>
		[NativeMember(Name="ObjVerOriginal")]
		public ObjVer OriginalObjVer { get; set; } = new ObjVer();
	}
}
