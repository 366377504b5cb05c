// Stands in for the document server's file upload calls in the forms the Outlook application (040)
// uses: committing an upload to a file named by its version, and an empty source file.
namespace MFilesAPI
{
	public partial class VaultObjectFileOperations
	{
		/// <summary>Writes the uploaded blocks as the content of the file with this file version.</summary>
		public virtual void UploadFileCommitEx( int uploadID, ObjID objID, FileVer fileVer, long fileSize ) =>
			UploadFileCommitEx( uploadID, objID, new ObjectFile { ID = fileVer.ID }, fileSize );
	}

	public partial class SourceObjectFiles
	{
		/// <summary>Adds a file with no content, to be uploaded after the object is created.</summary>
		public virtual void AddEmptyFile( string title, string extension ) =>
			Add( -1, new SourceObjectFile { Title = title, Extension = extension } );
	}
}
