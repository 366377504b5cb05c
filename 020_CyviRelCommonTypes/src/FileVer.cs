/*
 * Identifies one version of a file, built on FileId. Managed versions carry an integer file ID and
 * version number, while unmanaged ones carry repository ID strings and a sort key, or point to the
 * latest version when no version is given. Each factory method fills in the fields for its case
 * and leaves the rest at their defaults.
 */
using CyviRel.Common.Types.Attributes;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types
{
	[DataContract]
	[NativeType("CMF_FileVer")]
	public class FileVer
	{
		[NativeMember(Name = "FileID")]
		public FileId FileId { get; set; } = new FileId();
		
		[NativeMember(FieldName = "efvt")]
		public FileVerType FileVerType { get; set; }

		[DataMember(Name = "internalVersion")]
		[NativeMember(FieldName = "lFileVersion")]
		public int FileVersion { get; set; }

		[NativeMember(SetterName = "SetExternalRepositoryFileVersionIDUnsafe", Name = "ExternalRepositoryFileVersionID")]
		public string RepositoryFileVersionId { get; set; }

		[NativeMember(FieldName = "liVersionSortKey")]
		public long VersionSortKey { get; set; }

		public static FileVer Managed(int id, int version)
		{
			return new FileVer
			{
				FileId = FileId.Managed(id),
				FileVersion = version,
				FileVerType = FileVerType.Specific
			};
		}

		public static FileVer Unmanaged(string externalRepositoryFileId, string externalRepositoryFileVersionId, long versionSortKey)
		{
			return new FileVer
			{
				FileId = FileId.Unmanaged(externalRepositoryFileId),
				RepositoryFileVersionId = externalRepositoryFileVersionId,
				FileVerType = FileVerType.Specific,
				VersionSortKey = versionSortKey,
			};
		}

		/// <summary>
		/// With only a file ID, the type is Latest, so no version ID, version number or sort key is
		/// set.
		/// </summary>
		public static FileVer Unmanaged(string externalRepositoryFileId)
		{
			return new FileVer
			{
				FileId = FileId.Unmanaged(externalRepositoryFileId),
				FileVerType = FileVerType.Latest,
			};
		}
	}
}
