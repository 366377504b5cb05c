namespace CyviRel.Common.Types.Acl
{
    using CyviRel.Common.Types.Attributes;
    using static CyviRel.Common.Types.Constants;
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// The target of the access control entry.
    /// </summary>
    [NativeType("CMF_AccessControlSubject", CustomSerializer = true)]
    public class AccessControlEntrySubject
    {
        /// <summary>
        /// Creates a user subject from a user ID.
        /// </summary>
        /// <param name="id">The user ID of the subject.</param>
        /// <returns>The access control list subject instance.</returns>
        public static AccessControlEntrySubject User(uint id)
        {
            // Data is get-only, so the nested initializer sets fields on the existing instance
            // rather than replacing it.
            return new AccessControlEntrySubject()
            {
                Type = AccessControlEntrySubjectType.User,
                Data =
                {
                    User = id
                }
            };
        }

        /// <summary>
        /// Creates a group subject from a group ID.
        /// </summary>
        /// <param name="id">The group ID of the subject.</param>
        /// <returns>The access control list subject instance.</returns>
        public static AccessControlEntrySubject Group(uint id)
        {
            return new AccessControlEntrySubject()
            {
                Type = AccessControlEntrySubjectType.Group,
                Data =
                {
                    Group = id
                }
            };
        }

        /// <summary>
        /// The type of the subject.
        /// </summary>
        public AccessControlEntrySubjectType Type { get; set; }

        /// <summary>
        /// The data of the subject specific to the type.
        /// </summary>
        /// <remarks>TypedData is read-only but should have its contents replaced, if necessary, after calling CopyFrom.</remarks>
        public AccessControlEntrySubjectData Data { get; } = new AccessControlEntrySubjectData();

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "It is an error to use the unsupported type. We want to catch it as fast as possible.")]
        public override bool Equals(object obj)
        {
            var that = obj as AccessControlEntrySubject;
            if (that == null)
                return false;

            if (this.Type != that.Type)
                return false;

            // Only the field that matches Type is compared; for example two User subjects with the
            // same User ID are equal even if their Group fields differ.
            switch (this.Type)
            {
                case AccessControlEntrySubjectType.Group:
                    return this.Data.Group == that.Data.Group;
                case AccessControlEntrySubjectType.User:
                    return this.Data.User == that.Data.User;
                case AccessControlEntrySubjectType.PseudoUser:
                    // PseudoUser and unknown types throw, so such subjects cannot be used as
                    // dictionary keys or compared.
                    throw new NotImplementedException("Pseudo user equality comparison not implemented");
                default:
                    throw new NotImplementedException($"Equality comparison for type {this.Type} not implemented.");
            }
        }

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "It is an error to use the unsupported type. We want to catch it as fast as possible.")]
        public override int GetHashCode()
        {
            // The hash is computed before the PseudoUser check; uint IDs above int.MaxValue wrap
            // to negative values when cast.
            var hash
                = (((((17 * 23) + this.Type.GetHashCode()) * 23)
                    + (this.Type == AccessControlEntrySubjectType.User ? (int)this.Data.User : 0)) * 23)
                    + (this.Type == AccessControlEntrySubjectType.Group ? (int)this.Data.Group : 0);

            if (this.Type == AccessControlEntrySubjectType.PseudoUser)
                throw new NotImplementedException("Hash code calculation for pseudo user subjects not implemented");

            return hash;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            if (this.Type == AccessControlEntrySubjectType.User)
                return $"User:{this.Data.User}";

            if (this.Type == AccessControlEntrySubjectType.Group)
                return $"Group:{this.Data.Group}";

            if (this.Type == AccessControlEntrySubjectType.PseudoUser)
                return "PseudoUser";

            // Types without a case print as "Unknown" instead of throwing, unlike Equals and
            // GetHashCode.
            return "Unknown";
        }

    }

    /// <summary>
    /// Union-style class holding data for an ACL subject.
    /// </summary>
    public class AccessControlEntrySubjectData
    {
        /// <summary>
        /// The user identifier.
        /// </summary>
        public uint User { get; set; }

        /// <summary>
        /// The group identifier.
        /// </summary>
        public uint Group { get; set; }
    }
}
