using System;
using CyviRel.Extensibility.Terminologies;

namespace CyviRel.Extensibility.Framework.Terminologies
{
    /// <summary>
    /// This class encapsulates the built in names that are used in Thesaurus data model.
    /// </summary>
    [Serializable()]
    public class Name
    {
        /// <summary>
        /// Encapsulation for identifier and display name.
        /// </summary>
        public class IdAndDisplayName
        {
            /// <summary>
            /// Both parts are Names built from plain strings; only Id takes the namespace prefix,
            /// while DisplayName is the literal text such as "#Term".
            /// </summary>
            internal IdAndDisplayName(string idValue, string displayNameValue)
            {
                this.Id = new Name(idValue);
                this.DisplayName = new Name(displayNameValue);
            }

            /// <summary>
            /// Name that will be processed during the Task Queue processing.
            /// </summary>
            [System.Obsolete("Use 'Id' instead.")]
            public Name ID
            {
                get { return Id; }
                set { Id = value; }
            }

            /// <summary>
            /// Name that will be processed during the Task Queue processing.
            /// </summary>
            public Name Id { get; internal set; }

            /// <summary>
            /// Name that is displayed in M-Files interface.
            /// </summary>
            public Name DisplayName { get; internal set; }
        }

        private Name(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Internal value of this name.
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// Returns a new name for a vocabulary of the given <paramref name="value"/>.
        /// </summary>
        /// <param name="value">The name of the vocabulary to build.</param>
        public static Name Custom(string value)
        {
            return new Name(value);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return Value;
        }

        /// <inheritdoc/>
        public static bool operator ==(Name a, Name b)
        {
            // The casts to object avoid calling this operator again, which would recurse without
            // end.
            if ((object)a == null)
            {
                return (object)b == null;
            }

            // Equals treats a null b as unequal, so a non-null a never equals null.
            return a.Equals(b);
        }

        /// <inheritdoc/>
        public static bool operator !=(Name a, Name b)
        {
            return !(a == b);
        }

        /// <inheritdoc/>
        public override bool Equals(Object obj)
        {
            var b = obj as Name;
            // Equality is by Value alone, so two separately created Names with the same text are
            // equal.
            return b != null && b.Value == this.Value;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // A Name whose Value is null throws here, so it cannot be used as a dictionary key.
            return Value.GetHashCode();
        }

        /// <summary>
        /// Term node in M-Files thesaurus.
        /// </summary>
        public static readonly IdAndDisplayName Term = new IdAndDisplayName((Namespace.MFiles + nameof(Term)).ToString(), "#Term");

        /// <summary>
        /// Class node in M-Files thesaurus.
        /// </summary>
        public static readonly IdAndDisplayName Class = new IdAndDisplayName((Namespace.MFiles + nameof(Class)).ToString(), "#Class");

        /// <summary>
        /// Type node in M-Files thesaurus.
        /// </summary>
        public static readonly IdAndDisplayName Type = new IdAndDisplayName((Namespace.MFiles + nameof(Type)).ToString(), "#Type");

        /// <summary>
        /// Attribute node in M-Files thesaurus.
        /// </summary>
        public static readonly IdAndDisplayName Attribute = new IdAndDisplayName((Namespace.MFiles + nameof(Attribute)).ToString(), "#Attribute");
    }
}
