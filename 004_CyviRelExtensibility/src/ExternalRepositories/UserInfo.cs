using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Information about a user.
    /// </summary>
    [Serializable]
    public class UserInfo
    {
        /// <summary>
        /// Gets the user identity.
        /// </summary>
        public UserIdentity Identity { get; }

        /// <summary>
        /// Gets or sets the login name of the user.
        /// This field must be unqique in the entire system (user or user group) and must not change for a single user.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Creates a user information.
        /// </summary>
        /// <param name="identity">User identity.</param>
        /// <param name="userName">User's login name.</param>
        public UserInfo(UserIdentity identity, string userName)
        {
            // Identity cannot change after construction. UserName can, although its documented
            // contract says it must stay the same for one user and be unique across users and
            // groups.
            this.Identity = identity;
            UserName = userName;
        }
    }
}
