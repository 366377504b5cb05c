using System;
using System.IO;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Helpers for the location paths of the configuration: local paths ("c:\data") and network
	/// paths ("\\server\share\data").
	/// </summary>
	internal static class FilePathUtilities
	{
		/// <summary>
		/// True for a network path. A network path that names this computer counts as remote only
		/// when localHostIsRemote is set.
		/// </summary>
		public static bool IsRemoteUncPath( string path, bool localHostIsRemote )
		{
			if ( !IsUncPath( path ) )
				return false;

			return localHostIsRemote || !IsLocalHost( GetHostName( path ) );
		}

		/// <summary>
		/// The computer a path is on: the server of a network path, otherwise this computer.
		/// </summary>
		public static string GetHostName( string path )
		{
			if ( !IsUncPath( path ) )
				return Environment.MachineName;

			string rest = path.Substring( 2 );
			int end = rest.IndexOfAny( new[] { '\\', '/' } );
			return end < 0 ? rest : rest.Substring( 0, end );
		}

		/// <summary>
		/// True for a path that cannot be a location: one that is not absolute, a device path
		/// ("\\?\", "\\.\"), or a network path without a share.
		/// </summary>
		public static bool IsPathInvalidForConfig( string path )
		{
			if ( string.IsNullOrWhiteSpace( path ) || !Path.IsPathRooted( path ) )
				return true;

			if ( path.StartsWith( @"\\?\" ) || path.StartsWith( @"\\.\" ) )
				return true;

			if ( IsUncPath( path ) )
			{
				var parts = path.Substring( 2 ).Split( new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries );
				if ( parts.Length < 2 )
					return true;
			}
			else if ( path.Length >= 2 && path[ 1 ] == ':' && path.Length < 3 )
			{
				// "c:" alone is relative to the current folder of that drive.
				return true;
			}
			return false;
		}

		private static bool IsUncPath( string path )
		{
			return path != null && path.Length > 2 && ( path.StartsWith( @"\\" ) || path.StartsWith( "//" ) );
		}

		private static bool IsLocalHost( string host )
		{
			return host == "." ||
				string.Equals( host, "localhost", StringComparison.OrdinalIgnoreCase ) ||
				host == "127.0.0.1" ||
				string.Equals( host, Environment.MachineName, StringComparison.OrdinalIgnoreCase );
		}
	}
}
