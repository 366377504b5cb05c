using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Contains a property to use as querying key for a user object in the external repository.
	/// Name may be one of username / groupname or email, and value should be an appropriate value.
	/// </summary>
	[Serializable]
	public class SubjectAssociationProperty
	{
		/// <summary>
		/// Constructs a new user association property with the name 'username' and the given value.
		/// </summary>
		/// <param name="value">Login name of the user.</param>
		/// <returns>The user association property constructed this way.</returns>
		public static SubjectAssociationProperty Username(string value)
		{
			// The key "username" must match the key that the collection's Username property looks
			// up. Changing either spelling breaks that property.
			return new SubjectAssociationProperty("username", value);
		}

		/// <summary>
		/// Constructs a new group association property with the name 'groupname' and the given value.
		/// </summary>
		/// <param name="value">Name of the group.</param>
		/// <returns>The group association property constructed this way.</returns>
		public static SubjectAssociationProperty GroupName(string value)
		{
			// The key "groupname" must match the key used by the collection's GroupName property.
			return new SubjectAssociationProperty("groupname", value);
		}

		/// <summary>
		/// Constructs a new group or user association property with the name 'email' and the given value.
		/// </summary>
		/// <param name="value">Email address of the user or group.</param>
		/// <returns>The association property constructed this way.</returns>
		public static SubjectAssociationProperty Email(string value)
		{
			// The key "email" is shared by users and groups, and the collection's Email property
			// reads it.
			return new SubjectAssociationProperty("email", value);
		}

		/// <summary>
		/// Should contain a well-known key value. Possible values are <b>username</b>, <b>groupname</b> and <b>email</b>.
		/// For more details find the static methods of this class.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// The actual value corresponding to the <see cref="Name" />.
		/// </summary>
		public string Value { get; }

		/// <summary>
		/// Constructs an association property.
		/// </summary>
		/// <param name="name">Should be equal to one of the well-known keys (<b>username</b>, <b>groupname</b> or <b>email</b>).</param>
		/// <param name="value">Correspondic value for the given <paramref name="name" />.</param>
		public SubjectAssociationProperty(string name, string value)
		{
			// Name is stored as given and is not checked against the three well-known keys. In the
			// keyed collection it serves as the lookup key.
			this.Name = name;
			this.Value = value;
		}
	}
}
