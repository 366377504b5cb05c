using CyviRel.Win32Api.IO;
using System;
using System.IO;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Helper class that wraps a file stream that can be used to read the specified file.
	/// In the case where the file cannot be opened directly, we then try to copy the file to a
	/// temp directory and stream the copy of the file instead.
	/// </summary>
	internal class FileStreamForReading : IDisposable
	{
		public FileStream FileStream { get; set; }
		private Action DeleteTempFile { get; set; }

		/// <summary>
		/// Creates the file stream for reading.
		/// </summary>
		/// <param name="file">File object pointing to the NTFS file.</param>
		/// <param name="tempPath">Temporary path for the copy of the file.</param>
		internal static FileStreamForReading Open( FolderItem file, string tempPath )
		{
			// Specific exceptions are rethrown unchanged because a temporary copy would fail the
			// same way; only other IOExceptions fall through to the copy path.
			try
			{
				// Try to open the real file.
				FileStream fileStream = file.AsFile().Open( FileMode.Open );
				return new FileStreamForReading()
				{
					FileStream = fileStream,
					DeleteTempFile = null
				};
			}
			catch ( ArgumentException ) { throw; }
			catch ( PathTooLongException ) { throw; }
			catch ( FileNotFoundException ) { throw; }
			catch ( DirectoryNotFoundException ) { throw; }
			catch ( UnauthorizedAccessException ) { throw; } // No point in checking if the file can be streamed..
			catch ( IOException ex )
			{
				// Reading the file directly failed =>
				// Use common file name, so that we can allow possible parallel processes to cleanup the temp path.
				var id = Guid.NewGuid().ToString( "D" );
				// The .tmp copy and the .log error file share one GUID, so a failed copy can be
				// matched to its log.
				string tempFilePath = Path.Combine( tempPath, id + ".tmp" );
				string consoleLog = Path.Combine( tempPath, id + ".log" );

				// Define the cleanup callback.
				System.Action deleteTempAction = null;

				// Copy to temp path.
				try
				{
					// To be able to stream the file in later, we have to find out the true NT-style path.
					string ntPath = file.AsFile().FullName;

					// Copy the declared NT name and copy to a non-special file.
					FileApiWrapper.CopyFile( ntPath, tempFilePath, true );

					// Setup the cleanup.
					deleteTempAction = () => {
						DeleteFileIgnoreErrors( tempFilePath );
					};
				}
				catch ( Exception ex2 )
				{
					// On copy failure nothing was written, so there is no cleanup; the original
					// IOException message is kept with the copy error as inner exception.
					WriteErrorToTemp( ex2, consoleLog );
					tempFilePath = null;
					deleteTempAction = null;
					throw new IOException( ex.Message, ex2 );
				}

				// Try to create the stream
				try
				{
					System.IO.FileStream fileStream = new NativeFileInfo( tempFilePath ).Open( FileMode.Open );
					return new FileStreamForReading()
					{
						FileStream = fileStream,
						DeleteTempFile = deleteTempAction
					};
				}
				catch ( Exception ex2 )
				{
					WriteErrorToTemp( ex2, consoleLog );

					// The stream could not be opened, so the copy is deleted here because no
					// wrapper will own it.
					deleteTempAction();
					throw new IOException( ex.Message, ex2 );
				}
			}
		}

		/// <summary>
		/// Closes the stream before deleting the temp copy; the delete would fail while the file is
		/// still open.
		/// </summary>
		public void Dispose()
		{
			if ( this.FileStream != null )
			{
				FileStream.Close();
				FileStream.Dispose();
			}

			if ( this.DeleteTempFile != null )
			{
				DeleteTempFile();
			}
		}

		/// <summary>
		/// Logging errors are swallowed so they never hide the exception being reported.
		/// </summary>
		private static void WriteErrorToTemp( Exception ex, string tempPath )
		{
			try
			{
				using ( var fs = File.OpenWrite( tempPath ) )
				using ( var sw = new StreamWriter( fs ) )
					sw.WriteLine( ex.ToString() );
			}
			catch
			{
				// Swallow.
			}
		}

		private static void DeleteFileIgnoreErrors( string file )
		{
			try
			{
				FileApiWrapper.DeleteFile( file );
			}
			catch
			{
				// Swallow.
			}
		}
	}
}
