/*
 * Plain list of user subjects, created empty.
 */
using System;
using System.Collections.ObjectModel;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class UserSubjectCollection : Collection<UserSubject>
    {
        public UserSubjectCollection()
        { }
    }
}
