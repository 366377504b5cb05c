using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Globalization;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Representation of an external object version identity.
	/// </summary>
	[Serializable]
	[DataContract]
	public class ObjectVersionIdentity : ObjectIdentity
	{
		/// <summary>
		/// The external version id.
		/// This may be empty if <see cref="IsLatest"/> is true.
		/// </summary>
		[DataMember(IsRequired = true, Name = "versionId")]
		private string versionId;

		/// <summary>
		/// The external version id, or empty if the reference is to the latest version.
		/// </summary>
		public string VersionId
		{
			// Empty only when IsLatest is true. The public constructors reject an empty value or
			// never produce one.
			get { return this.versionId; }
		}

		/// <summary>
		/// The version's sortable key, when applicable.
		/// For some repositories this may not be needed.
		/// </summary>
		[DataMember(IsRequired = true, Name = "sortKey")]
		private long sortKey;

		/// <summary>
		/// The version's sortable key, when applicable.
		/// For some repositories this may not be needed.
		/// </summary>
		public long SortKey
		{
			// Zero for latest-version references. For identities built from a DateTime it is the
			// tick count, so a higher key means a later version.
			get { return this.sortKey; }
		}

		/// <summary>
		/// Gets whether the reference is to the latest version of the object.
		/// </summary>
		[DataMember(IsRequired = true, Name = "isLatest")]
		private bool isLatest;

		/// <summary>
		/// Gets whether the reference is to the latest version of the object.
		/// </summary>
		public bool IsLatest
		{
			get { return this.isLatest; }
		}

		/// <summary>
		/// Constructs an object version identity.
		/// </summary>
		/// <param name="type">The external type of the object.</param>
		/// <param name="id">The external unique identifier of the object.</param>
		/// <param name="versionId">The unique identifier of the object version.</param>
		/// <param name="versionSortKey">The version's sortable key, when used.</param>
		public ObjectVersionIdentity(string type, string id, string versionId, long versionSortKey)
			: this(type, id, versionId, versionSortKey, false)
		{ }

		/// <summary>
		/// A constructor used by the M-Files connector to create an identity when there is only an identifier from the external repository.
		/// </summary>
		/// <param name="type">Type identifier.</param>
		/// <param name="id">Object identifier.</param>
		/// <param name="version">Version identifier represented by a datatime value in UTC format. Use the .NET DateTime API to convert to this format.</param>
		public ObjectVersionIdentity(string type, string id, DateTime version)
            : base(type, id)
        {
            // Only UTC is accepted, so the same instant always yields the same VersionId and
            // SortKey. Local and Unspecified kinds throw.
            if (version.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("The version must be in UTC format.", "version");
            }

            // The round-trip "o" format keeps full tick precision and ends with "Z" for UTC
            // values.
            this.versionId = version.ToString("o", CultureInfo.InvariantCulture);
            this.sortKey = version.Ticks;
            this.isLatest = false;
        }

		private ObjectVersionIdentity(string type, string id, string versionId, long versionSortKey, bool latest)
			: base(type, id)
        {
            // Only a latest-version reference may carry a null or empty version id.
            if (!latest && string.IsNullOrEmpty(versionId))
            {
                throw new ArgumentException("A valid non-empty version must be set.");
            }
            this.versionId = versionId;
            this.sortKey = versionSortKey;
            this.isLatest = latest;
        }

		internal static ObjectVersionIdentity Latest(ObjectIdentity objectIdentity)
		{
			return ObjectVersionIdentity.Latest(objectIdentity.Type, objectIdentity.Id);
		}

		internal static ObjectVersionIdentity Latest(string type, string id)
		{
			// A latest reference always has VersionId "", SortKey 0 and IsLatest true.
			return new ObjectVersionIdentity(type, id, "", 0, true);
		}

		/// <summary>
		/// Gets the string representation of the object identity using the default format, which is 'G'.
		/// </summary>
		/// <returns>A string containing the object version identity formatted according to the 'G' format.</returns>
		public override string ToString()
		{
			return ToString("G", null);
		}

		/// <summary>
		/// Gets the string representation of the object version identity using the given string format.
		/// </summary>
		/// <param name="format">The format to use. Possible values are 'G' and 'I'. If the value is null, the format 'G' is used.</param>
		/// <param name="formatProvider">Always ignored.</param>
		/// <returns>A string containing the object version identity formatted according to the given format string.</returns>
		public string ToString(string format, IFormatProvider formatProvider)
		{
			// A null format falls back to "G", and the match is case-insensitive.
			string internalFormat = (format?.ToUpperInvariant() ?? "G");
			switch (internalFormat)
			{
				case "G":
					// Example: type "doc", id "42" and version "v3" give "[[doc][42][v3]]". A
					// latest reference gives "[[doc][42][]]".
					return "[[" + this.Type + "][" + this.Id + "][" + this.VersionId + "]]";
				case "I":
					// Example: type "doc", id "42" and version "v3" give "doc-42-v3".
					return this.Type + "-" + this.Id + "-" + this.VersionId;
				default:
					throw new System.FormatException("The " + format + " format string is not supported.");
			}
		}

		/// <summary>
		/// Tests whether or not this object version identity is equal to another.
		/// </summary>
		/// <param name="obj">Another object identity (or null).</param>
		/// <returns>True when this is equal to the other instance; false otherwise.</returns>
		public override bool Equals(object obj)
		{
			// SortKey and IsLatest are ignored, so identities that differ only in those are equal.
			// A plain ObjectIdentity never equals a version identity from this side.
			ObjectVersionIdentity other = obj as ObjectVersionIdentity;
			if (other == null)
				return false;
			return
				other.Type == this.Type &&
				other.Id == this.Id &&
                other.VersionId == this.VersionId;
		}

		/// <summary>
		/// Gets the hash code for this object version identity instance.
		/// </summary>
		/// <returns>Hash code based on the IDs of this.</returns>
		public override int GetHashCode()
		{
			// Weights 1, 3 and 7 cover only the fields Equals compares, so equal identities hash
			// alike.
			return (this.Type.GetHashCode() + 3 * this.Id.GetHashCode() + 7 * (this.VersionId?.GetHashCode() ?? 0));
		}

		/// <summary>
		/// Gets the equality comparer for this.
		/// </summary>
		public static IEqualityComparer<ObjectVersionIdentity> EqualityComparer { get; } = new ComparerImplementation();

		/// <summary>
		/// Internal implementation of comparers.
		/// </summary>
		private class ComparerImplementation : IEqualityComparer<ObjectVersionIdentity>
		{
			/// <summary>
			/// Tests whether or not two object version identities are equal.
			/// </summary>
			/// <param name="x">One object version identity.</param>
			/// <param name="y">Another object identity.</param>
			/// <returns>
			/// True if both are not null and <see cref="ObjectVersionIdentity.Id" />, <see cref="ObjectVersionIdentity.Type" />,
			/// and <see cref="ObjectVersionIdentity.VersionId" /> properties are equal; or if both are null; false otherwise.
			/// </returns>
			public bool Equals(ObjectVersionIdentity x, ObjectVersionIdentity y)
			{
				if (object.ReferenceEquals(x, y))
				{
					return true; // x and y are the same instance, or both are null
				}

				if ((x == null) != (y == null))
				{
					return false; // One is null, but not both
				}

				// Compare base class
				if (!ObjectIdentity.EqualityComparer.Equals(x, y))
					return false;

				// Equal only if version is the same
				return string.Equals(x.versionId, y.versionId, StringComparison.InvariantCulture);
			}

			/// <summary>
			/// Gets the hashcode for the object identity.
			/// </summary>
			/// <param name="obj">The object identity instace.</param>
			/// <returns>Hash code based on the hash codes of <see cref="ObjectVersionIdentity.Id" />, <see cref="ObjectVersionIdentity.Type" />,
			/// and <see cref="ObjectVersionIdentity.VersionId" /> properties.</returns>
			public int GetHashCode(ObjectVersionIdentity obj)
			{
				// This is the versionId hash plus 3 × (Type hash + 3 × Id hash). That differs from
				// GetHashCode above, so hashes from the comparer and from the instance must not be
				// mixed.
				return
					(
						obj.versionId.GetHashCode() +
						3 * ObjectIdentity.EqualityComparer.GetHashCode(obj)
					);
			}
		}
	}
}
