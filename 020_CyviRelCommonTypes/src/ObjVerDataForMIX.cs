/*
 * Bundles what MIX gets for one object version: version info, property values, the version comment
 * and editor histories, object data and repository path. The constructor fills info, property
 * values and comment history, while ObjectData, RepositoryPath and AllEditorsHistory stay null
 * until set.
 */
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_ObjVerDataForMIX")]
	public class ObjVerDataForMIX
	{
		public ObjVerDataForMIX()
		{
			ObjVerInfoForMIX = new ObjVerInfoForMIX();
			PropertyValues = new PropertyValueCollection();
			VersionCommnentHistory = new PropertyValue();
		}

		[DataMember(Name = "info")]
		public ObjVerInfoForMIX ObjVerInfoForMIX { get; set; }

		[DataMember(Name = "objectData")]
		[NativeMember(IsPointer = true)]
		public ObjectVersionEx ObjectData { get; set; }

		[DataMember(Name = "propertyValues")]
		[NativeMember(Name = "PropValArr")]
		public PropertyValueCollection PropertyValues { get; set; }

		[DataMember(Name = "versionCommentHistory")]
		[NativeMember(Name = "PropValVersionCommentHistory")]
		public PropertyValue VersionCommnentHistory { get; set; }

		/// <summary>
		/// Has no DataMember attribute, so data contract serialization skips the repository path.
		/// </summary>
		[NativeMember(IsPointer = true)]
		public FolderCollection RepositoryPath { get; set; }

		[DataMember(Name = "allEditorsHistory")]
		[NativeMember(Name = "PropValAllEditorsHistory", FieldName = "pvAllEditorsHistory")]
		public PropertyValue AllEditorsHistory { get; set; }
	}
}
