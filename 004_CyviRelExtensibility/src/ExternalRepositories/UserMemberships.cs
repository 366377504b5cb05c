/*
 * Groups a user belongs to, starting empty or filled from a sequence.
 */
using System;
using System.Collections.Generic;


namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class UserMemberships
    {
        public UserMemberships()
        {}

        /// <summary>
        /// Adds the groups one by one in sequence order; a null sequence throws.
        /// </summary>
        public UserMemberships(IEnumerable<UserGroupSubject> groups)
        {
            foreach(var group in groups)
            {
                this.UserGroups.Add(group);
            }
        }

        public UserGroupSubjectCollection UserGroups { get; } = new UserGroupSubjectCollection();
    }
}
