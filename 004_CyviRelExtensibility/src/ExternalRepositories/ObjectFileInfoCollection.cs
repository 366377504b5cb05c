using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Collection of object file information.
	/// </summary>
	[Serializable]
	public class ObjectFileInfoCollection : System.Collections.ObjectModel.Collection<ObjectFileInfo>
	{
		/// <summary>
		/// Constructs an empty collection.
		/// </summary>
		public ObjectFileInfoCollection()
		{ }

		/// <summary>
		/// Constructs a collection from a source.
		/// </summary>
		/// <param name="source">The collection to copy.</param>
		public ObjectFileInfoCollection(System.Collections.Generic.IEnumerable<ObjectFileInfo> source)
		{
			// Items are added one by one, null items included. A null source throws.
			foreach (ObjectFileInfo item in source)
			{
				this.Add(item);
			}
		}

		/// <summary>
		/// Gets a file from the collection given the file identity matches.
		/// </summary>
		/// <param name="fileId">The identity to use to search for file.</param>
		/// <param name="fileVersionComparison">Tells how to compare file versions.</param>
		/// <returns>File information if a single file is found.</returns>
		/// <exception cref="ArgumentException">If no file in the collection matches the given file id.</exception>
		public ObjectFileInfo GetFile(FileIdentity fileId, FileVersionIdentity.Comparison fileVersionComparison)
		{
			// SingleOrDefault throws InvalidOperationException when more than one file matches, so
			// duplicates surface as that and not as the ArgumentException below.
			var wantedFile = this.SingleOrDefault(f => f.Identity.Equals(fileId, fileVersionComparison));
			if (wantedFile == null)
				throw new ArgumentException("File not found.", nameof(fileId));

			return wantedFile;
		}

		/// <summary>
		/// Checks whether or not the object version data is valid.
		/// This means that <see cref="ObjectFileInfo.Identity" /> exists and is valid an versions of each other. Also <see cref="ObjectFileInfo.Name" /> exists.
		/// </summary>
		/// <returns>Whether or not the <see cref="ObjectFileInfoCollection"/> is valid.</returns>
		public bool IsValid()
		{
			// An empty collection is valid. The check stops at the first invalid file.
			foreach (ObjectFileInfo file in this.Items)
			{
				if (!file.IsValid())
					return false;
			}
			return true;
		}

	}
}
