using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Representation of an object identity.
	/// </summary>
	[Serializable]
	[DataContract]
	public class ObjectIdentity : Identity
	{
		/// <summary>
		/// Serialized as the required member "type". Renaming the field is harmless, but changing
		/// Name breaks payloads written with the old contract.
		/// </summary>
		[DataMember(IsRequired = true, Name = "type")]
		private string type;

		/// <summary>
		/// Gets the external type of the object.
		/// </summary>
		public string Type
		{
			get { return this.type; }
		}

		/// <summary>
		/// Constructs an object identity.
		/// </summary>
		/// <param name="type">The external type of the object.</param>
		/// <param name="id">The external unique identifier of the object.</param>
		public ObjectIdentity(string type, string id)
            : base(id)
		{
			this.type = type;
        }

		/// <summary>
		/// Tests whether or not this object identity is equal to another.
		/// </summary>
		/// <param name="obj">Another object identity (or null).</param>
		/// <returns>True when this is equal to the other instance; false otherwise.</returns>
		public override bool Equals(object obj)
        {
            // The "as" cast turns any argument that is not an identity into null, which makes the
            // result false. A derived version identity passes the cast and is compared by Type and
            // Id only, ignoring its version.
            ObjectIdentity other = obj as ObjectIdentity;
            return ObjectIdentity.EqualityComparer.Equals(this, other);
        }

		/// <summary>
		/// Gets the hash code for this object identity instance.
		/// </summary>
		/// <returns>Hash code based on the external ID of the object.</returns>
		public override int GetHashCode()
        {
            // Goes through the shared comparer so that Equals and GetHashCode always look at the
            // same two fields.
            return ObjectIdentity.EqualityComparer.GetHashCode(this);
        }

		/// <summary>
		/// Gets the string representation of the object identity using the default format, which is 'G'.
		/// </summary>
		/// <returns>A string containing the object identity formatted according to the 'G' format.</returns>
		public override string ToString()
        {
			return this.ToString("G", null);
        }

		/// <summary>
		/// Gets the string representation of the object identity using the given string format.
		/// </summary>
		/// <param name="format">The format to use. Possible values are 'G' and 'I'. If the value is null, the format 'G' is used.</param>
		/// <param name="formatProvider">Always ignored.</param>
		/// <returns>A string containing the object identity formatted according to the given format string.</returns>
		public string ToString(string format, IFormatProvider formatProvider)
        {
            // A null format falls back to "G". The upper-casing makes "g" and "i" work as well.
            string internalFormat = (format?.ToUpperInvariant() ?? "G");
            switch (internalFormat)
            {
                case "G":
                    // Example: type "doc" and id "42" give "[[doc][42]]".
                    return "[[" + this.Type + "][" + this.Id + "]]";
                case "I":
                    // Example: type "doc" and id "42" give "doc-42".
                    return this.Type + "-" + this.Id;
                default:
                    // Any other format, including an empty string, throws FormatException.
                    throw new System.FormatException("The " + format + " format string is not supported.");
            }
        }

		/// <summary>
		/// Gets the equality comparer for this.
		/// </summary>
		public static IEqualityComparer<ObjectIdentity> EqualityComparer { get; } = new ComparerImplementation();

		/// <summary>
		/// Gets the comparer for this.
		/// </summary>
		public static IComparer<ObjectIdentity> Comparer { get; } = new ComparerImplementation();

		/// <summary>
		/// Internal implementation of the comparer.
		/// </summary>
		private class ComparerImplementation : IEqualityComparer<ObjectIdentity>, IComparer<ObjectIdentity>
        {
            /// <summary>
            /// Compares object identities.
            /// </summary>
            /// <param name="x">One object identity.</param>
            /// <param name="y">Another object identity.</param>
            /// <returns>Zero when they are the same, -1 when <paramref name="x"/> is less than <paramref name="y"/> and 1 otherwise.</returns>
            public int Compare(ObjectIdentity x, ObjectIdentity y)
            {
                if (object.ReferenceEquals(x, y))
                {
                    return 0; // x and y are the same instance, or both are null
                }
				
                // Identities with a null Id sort before identities that have one, whatever their
                // Type.
                if (x.Id == null && y.Id != null)
                {
                    return -1; // x is the null reference (== y.Id is not null); return -1
                }
                if (x.Id != null && y.Id == null)
                {
                    return 1;  // y is the null reference (== x.Id is not null); return 1
                }

                // Type decides the order first, using a culture-sensitive compare. Example: ("a",
                // "9") sorts before ("b", "1").
                int eq = string.Compare(x.Type, y.Type);
                if (eq != 0)
                {
                    return eq; // Different type
                }

                // The Id is only compared when the types are equal, and it uses the invariant
                // culture.
                return string.Compare(x.Id, y.Id, StringComparison.InvariantCulture);
            }

            /// <summary>
            /// Tests whether or not two object identities are equal.
            /// </summary>
            /// <param name="x">One object identity.</param>
            /// <param name="y">Another object identity.</param>
            /// <returns>True if both are not null and <see cref="ObjectIdentity.Id"/> and <see cref="ObjectIdentity.Type"/> properties are equal; or if both are null; false otherwise.</returns>
            public bool Equals(ObjectIdentity x, ObjectIdentity y)
            {
                if (object.ReferenceEquals(x, y))
                {
                    return true; // x and y are the same instance, or both are null
                }
				
                if ((x == null) != (y == null))
                {
                    return false; // One is null, but not both
                }

                // The == operator on strings is ordinal, so "Doc" and "doc" make two different
                // identities.
                return x.Type == y.Type && x.Id == y.Id;
            }

            /// <summary>
            /// Gets the hashcode for the object identity.
            /// </summary>
            /// <param name="obj">The object identity instace.</param>
            /// <returns>Hash code based on the hash codes of <see cref="ObjectIdentity.Id"/> and <see cref="ObjectIdentity.Type"/> properties.</returns>
            public int GetHashCode(ObjectIdentity obj)
            {
                // Id is weighted by 3 so that swapped type and id values usually hash differently.
                // Overflow wraps under the default unchecked context.
                return (obj.Type.GetHashCode() + 3 * obj.Id.GetHashCode());
            }
        }
	}
}
