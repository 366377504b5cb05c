using System.ComponentModel;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Subject (permissions) that represents a user in M-Files vault.
	/// </summary>
	[System.Serializable]
	public class MFilesUserSubject : Subject, IInternalIdentity<int>
	{
		/// <summary>
		/// M-Files identifier (internal M-Files user ID) for the user.
		/// </summary>
		public int Identity { get; }

		/// <summary>
		/// C'tor.
		/// </summary>
		/// <param name="id">ID of the M-Files user.</param>
		public MFilesUserSubject(int id)
			: this(id, "")
		{
		}

		/// <summary>
		/// C'tor.
		/// </summary>
		/// <param name="id">M-Files subject ID.</param>
		/// <param name="name">Optional username.</param>
		public MFilesUserSubject(int id, string name)
			: base(new UserIdentity(id.ToString()), name, SubjectType.User)
		{
			// Keeps the numeric user ID next to the string identity given to the base class.
			this.Identity = id;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public int InternalIdentity => this.Identity;

		/// <inheritdoc />
		public override bool Equals(object obj)
		{
			var rhs = obj as MFilesUserSubject;

			if (null == rhs)
			{
				return false;
			}

			// Both the name and the ID must match, so subjects with the same user ID and different
			// names are unequal, which matches the hash below.
			return rhs.Name == this.Name && rhs.Identity == this.Identity;
		}

		/// <inheritdoc />
		public override int GetHashCode()
		{
			unchecked
			{
				// Overflow wraps around instead of throwing because of the unchecked block.
				var hashCode = (23 * 23) + this.Identity.GetHashCode();
				// Throws NullReferenceException when Name is null.
				hashCode = hashCode * 23 + this.Name.GetHashCode();

				return hashCode;
			}
		}
	}
}
