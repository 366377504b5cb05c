/*
 * Mutable list of RepositoryAclSubject items, used as the Members list of RepositoryUserGroup.
 */
using System.Collections.ObjectModel;

namespace CyviRel.Common.Types {
    public class RepositoryAclSubjectCollection : Collection<RepositoryAclSubject> {
    }
}
