using System;
using System.ComponentModel;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// User group information.
    /// </summary>
    [Serializable]
    public class UserGroupInfo
    {
        /// <summary>
        /// Gets an identity of a user group information.
        /// </summary>
        public UserGroupIdentity Identity { get; }

        /// <summary>
        /// Gets a name of a user group object.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Constructs a new user group object with the given id.
        /// </summary>
        /// <param name="identity">Identity of a user group.</param>
        public UserGroupInfo(UserGroupIdentity identity) : this(identity, null) { }

        /// <summary>
        /// Constructs a new user group object with the given id and name.
        /// This constructor is needed to create a group identity (UserGroupInfo is always extended with a name before sending).
        /// </summary>
        /// <param name="identity">Identity of a user group.</param>
        /// <param name="name">Name of a user group.</param>
        public UserGroupInfo(UserGroupIdentity identity, string name)
        {
            // Name may be null, as the one-argument constructor passes it. Both values are fixed
            // once constructed.
            this.Identity = identity;
            Name = name;
        }
    }

    /// <summary>
    /// Collection of user group info objects.
    /// </summary>
    [Serializable]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class UserGroupInfoCollection : System.Collections.ObjectModel.Collection<UserGroupInfo>
    {
        /// <summary>
        /// Adds a group based on id.
        /// </summary>
        /// <param name="id">Identity of a user group to be added.</param>
        public void Add(string id)
        {
            // Creates a group with only an identity and a null name. The id is not checked here.
            this.Add(new UserGroupInfo(new UserGroupIdentity(id)));
        }

        /// <summary>
        /// Adds all the user groups from a given enumerable.
        /// </summary>
        /// <param name="groups">Groups to be added.</param>
        public void AddRange(System.Collections.Generic.IEnumerable<UserGroupInfo> groups)
        {
            // Groups are added in enumeration order and duplicates are kept. A null argument
            // throws. If enumeration fails partway, the groups already added stay in the
            // collection.
            foreach (UserGroupInfo info in groups)
            {
                this.Add(info);
            }
        }
    }
}
