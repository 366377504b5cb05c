using System.IO;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;
using CyviRel.Win32Api.IO;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// The backup copy of a file that is kept while the file is being changed: it lies beside the
	/// file, named by the configured prefix and the file name ("~mf~abc.txt" for "abc.txt").
	/// </summary>
	internal class BackupFileInfo
	{
		private readonly NativeFileInfo original;

		private readonly string backupPath;

		public BackupFileInfo( NativeFileInfo original, string prefix )
		{
			this.original = original;
			this.backupPath = Path.Combine( original.DirectoryName, prefix + original.Name );
		}

		/// <summary>
		/// True if the backup file exists.
		/// </summary>
		public bool Exists => new NativeFileInfo( this.backupPath ).Exists;

		/// <summary>
		/// True if the file name is the name of a backup file.
		/// </summary>
		public static bool IsBackupFile( ConfigurationRoot config, string fileName )
		{
			var prefix = config.DataIntegrityProtection.BackupFilePrefix;
			return !string.IsNullOrEmpty( prefix ) && fileName.StartsWith( prefix, System.StringComparison.InvariantCultureIgnoreCase );
		}

		/// <summary>
		/// Copies the file, with its write time, to the backup.
		/// </summary>
		public void Create()
		{
			FileApiWrapper.CopyFile( this.original.FullName, this.backupPath, true );
			var backup = new NativeFileInfo( this.backupPath );
			backup.IsReadOnly = false;
			backup.LastWriteTimeUtc = this.original.LastWriteTimeUtc;
		}

		/// <summary>
		/// Writes the content and the write time of the backup back to the file.
		/// </summary>
		public void ReplaceOriginal()
		{
			var backup = new NativeFileInfo( this.backupPath );
			using ( var source = backup.Open( FileMode.Open ) )
			using ( var target = this.original.Open( FileMode.Truncate ) )
			{
				source.CopyTo( target );
			}
			this.original.LastWriteTimeUtc = backup.LastWriteTimeUtc;
		}

		/// <summary>
		/// Removes the backup.
		/// </summary>
		public void Delete()
		{
			var backup = new NativeFileInfo( this.backupPath );
			backup.IsReadOnly = false;
			backup.Delete();
		}
	}
}
