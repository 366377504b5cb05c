/*
 * Identifies a file either by an integer ID or by an external repository file ID string; each
 * factory method sets one of them and marks the ID type as Specific.
 */
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	[NativeType("CMF_FileID")]
	public class FileId
	{
		[NativeMember(FieldName = "efit")]
		public FileIdType FileIdType { get; set; }

		public int File { get; set; }

		[NativeMember(SetterName = "SetExternalRepositoryFileIDUnsafe", Name = "ExternalRepositoryFileID")]
		public string RepositoryFileId { get; set; }

		public static FileId Managed(int id)
		{
			return new FileId { FileIdType = FileIdType.Specific, File = id };
		}

		public static FileId Unmanaged(string externalRepositoryFileId)
		{
			return new FileId
			{
				FileIdType = FileIdType.Specific, 
				RepositoryFileId = externalRepositoryFileId
			};
		}
	}
}
