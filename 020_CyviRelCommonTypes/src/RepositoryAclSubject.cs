/*
 * Plain holder describing one access-control subject twice: as the repository knows it, through
 * string ids and names, and as the internal subject type with a numeric id.
 */
using CyviRel.Common.Types.Acl;
using CyviRel.Common.Types.Attributes;
using System;

namespace CyviRel.Common.Types {
    [NativeType("CMF_RepositoryACLSubject")]
    public class RepositoryAclSubject {
        /// <summary>
        /// Both subject-type properties carry the same "eacst" prefix attribute.
        /// </summary>
        [NativeMember(Prefix = "eacst")]
        public AccessControlEntrySubjectType RepositorySubjectType { get; set; }
        public string RepositoryDisplayName { get; set; }
        public string RepositoryName { get; set; }
        public string RepositorySubjectId { get; set; }
        public string RepositorySubjectName { get; set; }

        [NativeMember(Prefix = "eacst")]
        public AccessControlEntrySubjectType InternalSubjectType { get; set; }
        /// <summary>
        /// Unsigned 32-bit id; stays 0 until assigned.
        /// </summary>
        public UInt32 InternalSubjectId { get; set; }
    }
}
