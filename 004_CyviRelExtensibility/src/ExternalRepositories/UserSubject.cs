/*
 * User subject whose Identity is typed as UserIdentity. Equality requires both the name and the Id
 * to match.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Describes a user in an external system.
    /// </summary>
    [Serializable]
    public class UserSubject : Subject
    {
        public UserIdentity Identity { get; }

        public UserSubject(string id, string name)
            : this(new UserIdentity(id), name)
        { }

        public UserSubject(UserIdentity id, string name)
            : base(id, name, SubjectType.User)
        {
            this.Identity = id;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is UserSubject objSubject))
                return false;
            // Unlike Subject.EqualityComparer, this also compares Name, so two users with the same
            // Id but different names are unequal.
            return objSubject.Name == Name && objSubject.Identity.Id == Identity.Id;
        }

        public override int GetHashCode()
        {
            // Combines the identity and name hashes with factor 23; a null Name throws.
            return unchecked(23 * 23 + Identity.GetHashCode()) * 23 + Name.GetHashCode();
        }
    }
}
