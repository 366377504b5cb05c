using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Contains a collection of user or user group association properties.
	/// Property <see cref="SubjectAssociationProperty.Name" /> may be one of username / groupname or email, and value should be an appropriate value.
	/// </summary>
	[Serializable]
	public class SubjectAssociationPropertyCollection : System.Collections.ObjectModel.KeyedCollection<string, SubjectAssociationProperty>
	{
		/// <summary>
		/// Gets or sets the username to use as querying key for a user object in the external repository.
		/// </summary>
		public string Username
		{
			get
			{
				// Contains guards the indexer, which would throw for a missing key, so a missing
				// key reads as null. Keys match case-sensitively.
				return this.Contains("username") ? this["username"]?.Value : null;
			}
			set
			{
				// The old entry is removed first because Add throws on a duplicate key. Remove
				// does nothing when the key is absent. Assigning null stores an entry with a null
				// Value and does not delete the key.
				this.Remove("username");
				this.Add(SubjectAssociationProperty.Username(value));
			}
		}

		/// <summary>
		/// Gets or sets the email address to use as querying key for a user object in the external repository.
		/// </summary>
		public string Email
		{
			get
			{
				return this.Contains("email") ? this["email"]?.Value : null;
			}
			set
			{
				this.Remove("email");
				this.Add(SubjectAssociationProperty.Email(value));
			}
		}

		/// <summary>
		/// Gets or sets the group name to use as querying key for a user group object in the external repository.
		/// </summary>
		public string GroupName
		{
			get
			{
				return this.Contains("groupname") ? this["groupname"]?.Value : null;
			}
			set
			{
				this.Remove("groupname");
				this.Add(SubjectAssociationProperty.GroupName(value));
			}
		}

		/// <summary>
		/// Tells the association property key (defined by <see cref="SubjectAssociationProperty.Name" />).
		/// </summary>
		/// <param name="item">Item to get the key of.</param>
		/// <returns>Property key (<see cref="SubjectAssociationProperty.Name" />).</returns>
		protected override string GetKeyForItem(SubjectAssociationProperty item)
		{
			// The name is used as the key with the default string comparer, so "Email" and "email"
			// are different keys.
			return item.Name;
		}
	}
}
