/*
 * Plain list of group subjects, created empty.
 */
using System;
using System.Collections.ObjectModel;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class UserGroupSubjectCollection : Collection<UserGroupSubject>
    {
        public UserGroupSubjectCollection()
        { }
    }
}
