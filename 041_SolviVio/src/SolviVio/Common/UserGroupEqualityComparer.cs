using System.Collections.Generic;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// For comparing two -UserGroup instances for equality.
	/// </summary>
	public class UserGroupEqualityComparer : IEqualityComparer<UserGroup>
	{
		/// <summary>
		/// Checks the equality of two UserGroup instances.
		/// </summary>
		/// <returns>True for equality</returns>
		public bool Equals( UserGroup o1, UserGroup o2 )
		{
			// Two nulls are equal and one null is unequal; otherwise only the ID is compared.
			if ( o1 == null || o2 == null )
				return ( o1 == o2 );
			else return o1.ID == o2.ID;
		}

		/// <summary>
		/// Returns an ID for the user group.
		/// </summary>
		/// <param name="o">UserGroup</param>
		/// <returns>A 32-bit hash code that is applicable in a dictionary or hash set</returns>
		public int GetHashCode( UserGroup o )
		{
			// Hashes the ID alone, which matches Equals.
			if ( o == null )
				return 0;
			else
				return o.ID.GetHashCode();
		}
	}
}
