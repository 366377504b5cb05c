/*
 * Plain holder describing one user group twice: as the repository knows it, through string ids and
 * names, and as the internal group type and numeric id. It also carries the group's members as
 * access-control subjects.
 */
using CyviRel.Common.Types.Acl;
using CyviRel.Common.Types.Attributes;
using System;

namespace CyviRel.Common.Types {
    [NativeType("CMF_RepositoryUserGroup")]
    public class RepositoryUserGroup {
        [NativeMember(Prefix = "eacst")]
        public AccessControlEntrySubjectType RepositoryGroupType { get; set; }
        public string RepositoryDisplayName { get; set; }
        public string RepositoryName { get; set; }
        public string RepositoryGroupId { get; set; }
        public string RepositoryGroupName { get; set; }
        /// <summary>
        /// Starts as an empty collection, so callers can add members without creating one.
        /// </summary>
        public RepositoryAclSubjectCollection Members { get; set; } = new RepositoryAclSubjectCollection();

        [NativeMember(Prefix = "eacst")]
        public AccessControlEntrySubjectType InternalGroupType { get; set; }
        public UInt32 InternalGroupId { get; set; }
    }
}
