using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static CyviRel.ExternalConnectors.NetworkFolderConnector.FolderItem;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Provides methods for validating a file path.
	/// </summary>
	public class FilePathValidator
	{
		/// <summary>
		/// Specifies options for filtering the paths:
		/// </summary>
		public enum FilteringOptions
		{
			/// <summary>
			/// No filtering.
			/// </summary>
			NoFiltering,
			/// <summary>
			/// Filtering based on the connector's declaration.
			/// </summary>
			FilterBasedOnDeclaration
		}
		/// <summary>
		/// Built once from the platform list of characters that are invalid in file names.
		/// </summary>
		private static readonly HashSet<char> IllegalFileNameCharacters = new HashSet<char>(Path.GetInvalidFileNameChars());

		private readonly RepositoryConnectorDeclaration declaration;
		private readonly ConfigurationRoot config;
		private readonly FilteringOptions filteringOptions;
		private readonly ConnectorDiagnostics connectorDiagnosticsCbn;
		private readonly LocationSettings locationSettings;
		/// <summary>
		/// Null or empty whitelist means every extension is allowed; the blacklist in
		/// typesToFilteredExtensions is checked as well.
		/// </summary>
		private HashSet<string> hsWhitelist;
		private Dictionary<string, HashSet<string>> typesToFilteredExtensions = new Dictionary<string, HashSet<string>>();

		/// <summary>
		/// Constructor for FilePathValidator.
		/// </summary>
		/// <param name="declaration">Declaration of type of external repository</param>
		/// <param name="config">Configuration of the network folder vault</param>
		/// <param name="filteringOptions">Options for filtering the paths</param>
		/// <param name="diagnosticsCbn">Diagnostics CBN</param>
		/// <param name="locationSettings">Settings of the configured locations</param>
		public FilePathValidator( RepositoryConnectorDeclaration declaration, ConfigurationRoot config, FilteringOptions filteringOptions, ConnectorDiagnostics diagnosticsCbn, LocationSettings locationSettings )
		{
			this.declaration = declaration;
			this.config = config;
			this.filteringOptions = filteringOptions;
			this.connectorDiagnosticsCbn = diagnosticsCbn;
			this.locationSettings = locationSettings;
			BuildTypesToFilteredExtensions( declaration, filteringOptions );
		}

		/// <summary>
		/// Ensure that the file name is an allowed one
		/// </summary>
		/// <param name="fileName">the file name</param>
		public void EnsureAllowedFileName( string fileName )
		{
			// Every rejection throws NotFoundException, so a caller cannot tell a hidden, invalid
			// or filtered name from a missing one.
			if ( IsHiddenFileName( fileName ) )
				throw new Extensibility.ExternalRepositories.Exceptions.NotFoundException();

			if ( !IsValidFileName( fileName ) )
				throw new Extensibility.ExternalRepositories.Exceptions.NotFoundException();

			if ( IsFileFiltered( fileName ) )
				throw new Extensibility.ExternalRepositories.Exceptions.NotFoundException();
		}

		/// <summary>
		/// Ensures that the given identity and path is a valid and allowed one.
		/// </summary>
		public void ValidateIdentityAndPathForExistingItem( ItemType itemType, String providedIdPathPart, string combinedPath )
		{
			// Ensure that the path given on the identity is in "canonical" form.
			if ( providedIdPathPart.Equals( providedIdPathPart.ToLowerInvariant(), StringComparison.InvariantCulture ) == false )
				throw new Extensibility.ExternalRepositories.Exceptions.NotFoundException(); // Path must be lowercase.

			// Get full path to the item, so that the path does not contain wild chars, like * and others, that could match something else.
			var fullPath = Win32Api.IO.FileApiWrapper.GetFullPathName( combinedPath );

			// The reconstructed path must be the same as the given path identity.
			if ( fullPath.ToLowerInvariant().Equals( combinedPath ) == false )
				throw new Extensibility.ExternalRepositories.Exceptions.NotFoundException();
		}

		/// <summary>
		/// Returns true, if the provided file name should be hidden from results.
		/// </summary>
		public bool IsHiddenFileName( string fileName )
		{
			// Backup files are hidden only when protection uses backup files.
			if (
				config.DataIntegrityProtection.ProtectionMode == DataIntegrityProtectionMode.UseBackupFile &&
				BackupFileInfo.IsBackupFile( config, fileName )
			)
			{
				// Results should never contain backup files.
				return true;
			}
			return false;
		}

		/// <summary>
		/// Validates the path to contain the base directory.
		/// </summary>
		public void ValidatePath( string absolutePath )
		{
			// Location paths are stored lowercase, so the path is lowered before matching;
			// "c:\data\x" matches location "c:\data" but "c:\database" does not.
			string absolutePathLower = absolutePath.ToLowerInvariant();
			if (
				locationSettings.Locations.Any( location => location.Path == absolutePathLower ) == false
				&&
				locationSettings.Locations.Any( location => ( absolutePathLower.StartsWith( $"{location.Path}{Path.DirectorySeparatorChar}" ) ) ) == false
			)
			{
				throw new ArgumentException( ErrorStrings.ItemOutsideOfConfiguredLocation );
			}
		}

		/// <summary>
		/// Ensure the file name is valid by checking it for invalid characters
		/// </summary>
		public void ValidateFileName( string fileName )
		{
			if ( !IsValidFileName( fileName ) )
				throw new ConnectorException( default( ErrorType ), string.Format( ErrorStrings.FileNameInvalid, fileName ) );

			if ( IsFileFiltered( fileName ) )
				throw new ConnectorException( default( ErrorType ), ErrorStrings.CannotRenameToFilteredFileName );
		}

		private bool IsValidFileName( string fileName )
		{
			//check filename for illegal chars
			if ( fileName.Any( c => IllegalFileNameCharacters.Contains( c ) ) )
				return false;

			return true;
		}

		/// <summary>
		/// Returns true if the file is to be filtered based on filter parameters
		/// </summary>
		/// <param name="fileName">the file name</param>
		public bool IsFileFiltered( string fileName )
		{
			// Null is rejected; an empty name or a name without extension uses the empty string as
			// its extension.
			if ( fileName == null )
				throw new ArgumentException( nameof( fileName ) );

			var extension = Path.GetExtension( fileName );
			// ".PDF" becomes "pdf", matching the lowercase sets built from configuration.
			string extensionToFilter = String.IsNullOrEmpty( extension ) ? string.Empty : extension.Substring( 1 ).ToLowerInvariant();

			// There is a whitelist to check, file is filtered if it is not in it.
			if ( hsWhitelist != null && hsWhitelist.Any() && !hsWhitelist.Contains( extensionToFilter ) )
			{
				connectorDiagnosticsCbn?.ReportTextWithSensitivity( $"Object excluded from results based on its file extension: {extensionToFilter}", fileName );
				return true;
			}

			HashSet<string> extensions;
			if ( typesToFilteredExtensions.TryGetValue( "file", out extensions ) )
			{
				if ( extensions.Contains( extensionToFilter ) )
				{
					connectorDiagnosticsCbn?.ReportTextWithSensitivity( $"Object excluded from results based on its file extension: {extensionToFilter}", fileName );
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Builds the whitelist and blacklist from the declaration's mapping of "file"; nothing is
		/// built with NoFiltering or no mapping.
		/// </summary>
		private void BuildTypesToFilteredExtensions(
			RepositoryConnectorDeclaration declaration,
			FilteringOptions filteringMode )
		{
			if ( filteringMode == FilteringOptions.NoFiltering )
				return;

			var mappedType = declaration.GetExternalTypeMapped( "file" );
			if ( mappedType == null )
				return;

			if ( hsWhitelist == null )
				hsWhitelist = new HashSet<string>();

			foreach ( ObjectFilteringOption objectExtensionOption in mappedType.Whitelist )
			{
				// "PDF;Docx" gives {"pdf","docx"}; ";;" yields the empty string, which then
				// matches extensionless files.
				HashSet<string> extensionsToFilter = new HashSet<string>( objectExtensionOption.Extension.ToLowerInvariant().Split( ';' ) );
				hsWhitelist.UnionWith( extensionsToFilter );
			}

			foreach ( ObjectFilteringOption objectExtensionOption in mappedType.FilteringOptions )
			{
				HashSet<string> extensionsToFilter = new HashSet<string>( objectExtensionOption.Extension.ToLowerInvariant().Split( ';' ) );
				if ( typesToFilteredExtensions.ContainsKey( "file" ) )
				{
					typesToFilteredExtensions["file"].UnionWith( extensionsToFilter );
				}
				else
				{
					typesToFilteredExtensions.Add( "file", extensionsToFilter );
				}
			}
		}

	}
}
