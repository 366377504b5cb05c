/*
 * Represents an external-repository identity by one id string, on which equality, hashing and
 * formatting all depend. The operators, Equals and the shared EqualityComparer compare Id values
 * only, so instances of different derived types with the same Id compare equal. The id is fixed at
 * construction and serialized under the data-contract name "id".
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Representation of an object or file version's id and type.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class Identity :IFormattable
    {
        [DataMember(IsRequired = true, Name = "id")] 
		private string id;
        
        /// <summary>
        /// String of an external repository's identification. (Service ID, Object ID, ...)
        /// </summary>
        public string Id
        {
            get { return this.id; }
        }

        protected Identity(string id)
        {
		    this.id = id;
        }

        public override string ToString()
        {
           return ToString("G", null);
        }
        
        public string ToString(string format, IFormatProvider formatProvider)
        {
            // A null format falls back to "G", and matching ignores case: for Id "abc", "g" yields
            // "[abc]" and "i" yields "abc".
            var formatUpper = format?.ToUpperInvariant() ?? "G";
            switch (formatUpper)
            {
                case "G":
                    return "[" + Id + "]";
                case "I":
                    return Id;
                default:
                    throw new FormatException("The " + format + " format string is not supported.");
            }
        }

        public virtual bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(Id); 
        }

        public static bool operator ==(Identity a, Identity b)
        {
            // Catches the same instance and two nulls before any member is dereferenced.
            if (ReferenceEquals(a, b))
                return true;

            // Only a needs this check, since a null b is passed on to Equals.
            if (a is null)
                return false;

            return a.Equals(b);
        }

        public static bool operator !=(Identity a, Identity b)
        {
            if (ReferenceEquals(a, b))
                return false;

            if (a is null)
                return true;

            return !a.Equals(b);
        }

        public override bool Equals(object obj) => this.Id == (obj as Identity)?.Id;

        public override int GetHashCode() => this.Id.GetHashCode();

        public static IEqualityComparer<Identity> EqualityComparer { get; } = new Comparer();

        private class Comparer : IEqualityComparer<Identity>
        {
            /// <summary>
            /// Null-tolerant, so two null identities compare equal.
            /// </summary>
            public bool Equals(Identity x, Identity y) => x?.Id == y?.Id;

            public int GetHashCode(Identity obj) => obj.Id.GetHashCode();
        }
    }
}
