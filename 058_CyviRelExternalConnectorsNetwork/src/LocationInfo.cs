using System.IO;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Information about a single location
	/// </summary>
	public class LocationInfo
	{
		/// <summary>
		/// Path to the location
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// Display name for the location
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// Identity string for the location
		/// </summary>
		public string Identity { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="path">Path to the location</param>
		/// <param name="identity">Identity of the location</param>
		public LocationInfo( string path, string identity )
		{
			// Null paths become empty; paths are lowercased and trimmed for comparisons elsewhere.
			if ( path == null )
				path = "";
			Path = path.ToLowerInvariant().Trim();

			// Try to trim unnecessary '\' or '/' at the end of the path.
			if ( Path.Length > 0 && System.IO.Path.GetDirectoryName( path ) != null )
			{
				Path = Path.TrimEnd( System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar );
			}

			this.DisplayName = identity;
			// Identity is lowercased for lookup, while DisplayName keeps the original case.
			Identity = identity.ToLowerInvariant();
		}
	}
}
