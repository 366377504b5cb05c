namespace CyviRel.Common.Types.Acl
{
    using CyviRel.Common.Types.Attributes;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents an access control entry.
    /// </summary>
    [NativeType("CMF_AccessControlEntry")]
    public class AccessControlEntry
    {
        /// <summary>
        /// The subject of the access control entry.
        /// </summary>
        [NativeMember(Name = "Subject")]
        public AccessControlEntrySubject Subject { get; set; }
        
        /// <summary>
        /// The permission data of the access control entry.
        /// </summary>
        [NativeMember(Name = "Data", Prefix = "us")]
        public AccessControlEntryPermissions Permissions { get; set; }

        /// <summary>
        /// Creates an empty access control entry.
        /// </summary>
        public AccessControlEntry() { }

        /// <summary>
        /// Create access control entry given a subject.
        /// </summary>
        /// <param name="subject">The subject of the access control entry.</param>
        public AccessControlEntry(AccessControlEntrySubject subject)
        {
            // Only this constructor checks for null; the parameterless one leaves Subject null,
            // and Equals and GetHashCode then throw.
            if (subject == null)
                throw new ArgumentNullException(nameof(subject));

            this.Subject = subject;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var rhs = obj as AccessControlEntry;
            // Null or foreign objects give false because Subject.Equals(null) returns false;
            // permissions are compared as whole bit masks.
            return this.Subject.Equals(rhs?.Subject) && this.Permissions == rhs?.Permissions;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Subject.GetHashCode throws for PseudoUser subjects and for a null Subject.
            return (((23 * 17) + this.Subject.GetHashCode()) * 17) + this.Permissions.GetHashCode();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            var permStrings = new List<string>();
            // Flags come in pairs: even bit i marks a permission as defined and bit i + 1 holds
            // allow (1) or deny (0); for example bits 0 and 1 set gives the name, bits 0 set and 1
            // clear gives "!" and the name.
            for(int i = 0; i < 32; i += 2)
            {
                var subjectTypeMask = (AccessControlEntryPermissions)(1 << i);
                if ((this.Permissions & subjectTypeMask) != subjectTypeMask)
                    continue;
                
                // If an even bit has no enum name, GetName returns null and EndsWith throws.
                var subjectTypeName = Enum.GetName(typeof(AccessControlEntryPermissions), subjectTypeMask);
                if (subjectTypeName.EndsWith("Defined"))
                    subjectTypeName = subjectTypeName.Substring(0, subjectTypeName.Length - "Defined".Length);

                // The shift binds after the addition, so this is 1 << (i + 1).
                var actualPermissionMask = (AccessControlEntryPermissions)(1 << i + 1);
                var isAllow = ((this.Permissions & actualPermissionMask) != 0);
                if (!isAllow)
                    subjectTypeName = "!" + subjectTypeName;

                permStrings.Add(subjectTypeName);
            }


            return $"AccessControlEntry {this.Subject}: {string.Join(",", permStrings)}";
        }
    }
}
