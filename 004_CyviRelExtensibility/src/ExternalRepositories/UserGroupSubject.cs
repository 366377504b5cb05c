/*
 * Group subject whose Identity is typed as UserGroupIdentity. Equality requires both the name and
 * the Id to match.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class UserGroupSubject : Subject
    {
        public UserGroupIdentity Identity { get; }

        public UserGroupSubject(string id, string name)
            : this(new UserGroupIdentity(id), name)
        { }

        public UserGroupSubject(UserGroupIdentity id, string name)
            : base(id, name, SubjectType.Group)
        {
            this.Identity = id;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is UserGroupSubject objSubject))
                return false;
            // Unlike Subject.EqualityComparer, this also compares Name, so two groups with the
            // same Id but different names are unequal.
            return objSubject.Name == Name && objSubject.Identity.Id == Identity.Id;
        }

        public override int GetHashCode()
        {
            // Combines the identity and name hashes with factor 23; a null Name throws.
            return unchecked(23 * 23 + Identity.GetHashCode()) * 23 + Name.GetHashCode();
        }
    }
}
