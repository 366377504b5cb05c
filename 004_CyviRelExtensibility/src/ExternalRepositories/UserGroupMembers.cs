using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Full and direct members of a user group.
    /// </summary>
    [Serializable]
    public class UserGroupMembers
    {
        /// <summary>
        /// Full and direct <c>User</c> members of a user group.
        /// </summary>
        public UserSubjectCollection Users { get; } = new UserSubjectCollection();

        /// <summary>
        /// Full and direct <c>UserGroup</c> members of a user group.
        /// </summary>
        public UserGroupSubjectCollection Groups { get; } = new UserGroupSubjectCollection();
    }
}
