using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Information about an external file.
	/// Each file is identified with a <see cref="FileVersionIdentity"/> (<see cref="Identity" />).
	/// </summary>
	[Serializable]
	public class ObjectFileInfo
    {
        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the identity of the file.
        /// </summary>
        public FileVersionIdentity Identity { get; set; }

		/// <summary>
		/// The file creation time, or null if the time is unknown.
		/// For existing external files, <c>null</c> should only be returned when <see cref="ObjectOperationResults.GetObjectVersionsSimple"/> was requested with files.
		/// </summary>
		public DateTime? CreatedAt { get; set; }

		/// <summary>
		/// The file modification time, or null if the time is unknown.
		/// For existing external files, <c>null</c> should only be returned when <see cref="ObjectOperationResults.GetObjectVersionsSimple"/> was requested with files.
		/// </summary>
		public DateTime? ModifiedAt { get; set; }

        /// <summary>
        /// Size of the file, in chosen <see cref="SizePrecision" />,or zero if unknown.
        /// For existing external files, zero should only be returned when <see cref="ObjectOperationResults.GetObjectVersionsSimple"/> was requested with files.
        /// Otherwise, files without content will always have size zero and M-Files does not support different files that have both size zero.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets the state of the <see cref="Size" /> property as bytes or kilobytes. Setting <see cref="Size"/> is not enough to determine correct size of the file,
        /// so this property is needed set.
        /// </summary>
        public FileSizePrecision SizePrecision { get; set; }

        /// <summary>
        /// Whether the content of the file is volatile, e.g. content can be changed without creating new file versions.
        /// Implemented in M-Files 11.2.2.
        /// </summary>
        public bool ContentIsVolatile { get; set; }

		/// <summary>
		/// Checks whether or not the object version data is valid.
		/// This means that <see cref="Identity"/> exists and is valid an versions of each other. Also <see cref="Name"/> exists.
		/// </summary>
		public bool IsValid()
		{
			// Identity is required.
			if(!this.Identity.IsValid()
				|| string.IsNullOrWhiteSpace(this.Identity.FileVersionId)
				|| string.IsNullOrWhiteSpace(this.Name))
			{
				// Identity must be set, because a null Identity throws in the check above instead
				// of returning false. A FileVersionId or Name that is empty or only whitespace
				// also fails. Size, times and SizePrecision are not checked, so a zero size
				// passes.
				return false;
			}

			// We are fine.
			return true;
		}
	}
}
