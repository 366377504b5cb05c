using System.ComponentModel;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Subject (permissions) that represents M-Files ID and M-Files user group.
    /// </summary>
    [System.Serializable]
    public class MFilesUserGroupSubject : Subject, IInternalIdentity<int>
    {
        /// <summary>
        /// M-Files identifier (member identifier) for the user or user group.
        /// </summary>
        public int Identity { get; }

        /// <summary>
        /// C'tor.
        /// </summary>
        /// <param name="id">ID of the user group.</param>
        public MFilesUserGroupSubject(int id)
            : this(id, "")
        {
        }

        /// <summary>
        /// C'tor.
        /// </summary>
        /// <param name="id">M-Files subject ID.</param>
        /// <param name="name">Optional username.</param>
        public MFilesUserGroupSubject(int id, string name)
            :base(new UserGroupIdentity(id.ToString()), name, SubjectType.Group)
        {
            // Keeps the numeric ID next to the string form passed to the base so no parsing is
            // needed.
            this.Identity = id;
        }

        /// <summary>
        /// Internal M-Files user identity for all internal M-Files users within the vault returned by <see cref="ISecondaryAccessInfoReporting.GetObjectVersionPermissions(string, int, MFilesVersion, System.Threading.CancellationToken)"/>
        /// </summary>
        public static MFilesUserGroupSubject AllInternalUsers { get; } = new MFilesUserGroupSubject(1, "");

        /// <summary>
        /// Internal M-Files user identity for all M-Files users within the vault returned by <see cref="ISecondaryAccessInfoReporting.GetObjectVersionPermissions(string, int, MFilesVersion, System.Threading.CancellationToken)"/>. The users include internal windows users, and users where the authentication is external.
        /// </summary>
        public static MFilesUserGroupSubject AllInternalAndExternalUsers { get; } = new MFilesUserGroupSubject(2, "");

        /// <summary>
        /// Exposes the same ID through IInternalIdentity while keeping it out of IntelliSense.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int InternalIdentity => this.Identity;

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var rhs = obj as MFilesUserGroupSubject;

            if (null == rhs)
            {
                return false;
            }

            // The name takes part in equality, so the same group ID with a different name, such as
            // AllInternalUsers against new MFilesUserGroupSubject(1, "x"), is not equal.
            return rhs.Name == this.Name && rhs.Identity == this.Identity;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                // Uses a 23-based hash mix. For ID 1 with an empty name, it is 529 + 1 = 530, then
                // 530 * 23 plus the hash of the empty string.
                var hashCode = (23 * 23) + this.Identity.GetHashCode();
                // Throws NullReferenceException when Name is null, for example when it was built
                // with a null name.
                hashCode = hashCode * 23 + this.Name.GetHashCode();

                return hashCode;
            }
        }
    }
}
