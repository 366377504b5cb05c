using System.IO;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Changes files in the locations on behalf of the session.
	/// </summary>
	internal class FileOperator
	{
		private readonly RepositoryConnectorConfiguration<ConfigurationRoot> configuration;
		private readonly LocationSettings locationSettings;
		private readonly FileNameEncoder fileNameEncoder;
		private readonly FilePathValidator filePathValidator;

		public FileOperator( RepositoryConnectorConfiguration<ConfigurationRoot> configuration, LocationSettings locationSettings, FileNameEncoder fileNameEncoder, FilePathValidator filePathValidator )
		{
			this.configuration = configuration;
			this.locationSettings = locationSettings;
			this.fileNameEncoder = fileNameEncoder;
			this.filePathValidator = filePathValidator;
		}

		/// <summary>
		/// Renames the file of an object in its folder. A null extension keeps the file's own
		/// extension. Returns the renamed item.
		/// </summary>
		public FolderItem RenameSingleFileImpl( ObjectVersionIdentity identity, string newName, string newExtension )
		{
			// A null or empty name is rejected before the file is looked up.
			if ( string.IsNullOrEmpty( newName ) )
				throw new ConnectorException( ErrorType.Other, ErrorStrings.RequiredParameterValueMissing );

			var folderItem = FolderItem.GetFolderItem( this.configuration, this.locationSettings, this.filePathValidator, identity.Id );
			if ( folderItem.Type == FolderItem.ItemType.Folder )
				throw new ConnectorException( ErrorType.Other, ErrorStrings.RenameDirectoriesNotSupported );

			// A request for a specific version goes ahead only if that version is still the
			// current one. A request for the latest version skips this check.
			if ( !identity.IsLatest && !folderItem.GetObjectVersionIdentity().Equals( identity ) )
				throw new VersionMismatchException();

			var file = folderItem.AsFile();
			// A null extension keeps the current one, e.g. "report.pdf" gives "pdf". An empty
			// string drops the extension.
			string extension = newExtension ?? Path.GetExtension( file.Name ).TrimStart( '.' );
			// The name and the extension are encoded separately, so the dot between them is never
			// encoded.
			string fileName = this.fileNameEncoder.ToFileSystemName( newName ) +
				( string.IsNullOrEmpty( extension ) ? "" : "." + this.fileNameEncoder.ToFileSystemName( extension ) );
			// The name is checked alone first, then the full path. Both checks run before anything
			// moves.
			this.filePathValidator.ValidateFileName( fileName );

			string newPath = Path.Combine( file.DirectoryName, fileName );
			this.filePathValidator.ValidatePath( newPath );
			file.MoveTo( newPath );

			// The item is built from the file after the move, so it describes the new name.
			return new FolderItem( file, this.configuration.CustomConfiguration, this.locationSettings );
		}
	}
}
