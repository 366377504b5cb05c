using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Win32Api.IO;
using System.Collections.Generic;
using System.IO;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Extension methods to many kinds of objects
	/// </summary>
	internal static class ExtensionMethods
	{
		/// <summary>
		/// Helper method to add a folder to the file list, checking hidden and system attributes
		/// </summary>
		public static void TryAddFolder(
			this FolderContents folderContents,
			NativeDirectoryInfo folder, 
			FolderDataRequest folderDataRequest,
			NetworkFolderSession session,
			Dictionary<FolderIdentity, Location> commonLocationData )
		{
			//ignore system or hidden folders
			if ( ( folder.Attributes & FileAttributes.Hidden ) == FileAttributes.Hidden || ( folder.Attributes & FileAttributes.System ) == FileAttributes.System )
				return;
			// Inaccessible or vanished folders are skipped so one bad entry does not fail the
			// whole listing.
			try
			{
				var folderItem = new FolderItem( folder, session.CustomConfiguration, session.LocationSettings );
				var folderIdentity = folderItem.GetFolderIdentity();
				var folderDataResponse = session.GetFolderData( folderIdentity, folderItem, folderDataRequest, commonLocationData );
				if ( folderDataResponse.Successful == true )
					folderContents.Folders.Add( folderDataResponse.Result );
			}
			catch ( System.UnauthorizedAccessException )
			{
				// Skip inaccessible items
			}
			catch ( CyviRel.Extensibility.ExternalRepositories.Exceptions.NotFoundException )
			{
				// Skip inaccessible items
			}
		}

		/// <summary>
		/// Helper method to add a file to the file list, checking hidden and system attributes
		/// </summary>
		public static void TryAddFile(
			this FolderContents folderContents,
			NativeFileInfo file,
			ObjectVersionDataRequest objectDataRequest,
			NetworkFolderSession session,
			Dictionary<FolderIdentity, Location> commonLocationData )
		{
			//ignore system or hidden files
			if ( ( file.Attributes & FileAttributes.Hidden ) == FileAttributes.Hidden )
			{
				//check delete-as-hidden-configuration
				if ( session.CustomConfiguration.DeleteBehaviorMode != Configuration.DeleteBehavior.HiddenFile )
					return;
			}

			// Hidden files pass only when DeleteBehaviorMode is HiddenFile; system files never
			// pass.
			if ( ( file.Attributes & FileAttributes.System ) == FileAttributes.System )
				return;

			// Backup-file and extension checks run before any FolderItem is built, so excluded
			// files cost no metadata lookup.
			if ( session.FilePathValidator.IsHiddenFileName( file.Name ) )
				return;

			if ( session.FilePathValidator.IsFileFiltered( file.Name ) )
				return;

			// Inaccessible or vanished files are skipped rather than failing the listing.
			try
			{
				var fileItem = new FolderItem( file, session.CustomConfiguration, session.LocationSettings );
				var fileIdentity = fileItem.GetObjectVersionIdentity();
				var fileDataResponse = session.GetObjectDataResponse( fileIdentity, fileItem, objectDataRequest, commonLocationData );
				if ( fileDataResponse.Successful == true )
					folderContents.Objects.Add( fileDataResponse.Result );
			}
			catch ( System.UnauthorizedAccessException )
			{
				// Skip inaccessible items
			}
			catch ( CyviRel.Extensibility.ExternalRepositories.Exceptions.NotFoundException )
			{
				// Skip inaccessible items
			}
		}
	}
}
