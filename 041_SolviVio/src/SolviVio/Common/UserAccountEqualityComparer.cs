using System.Collections.Generic;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// For comparing two UserAccount instances for equality.
	/// </summary>
	public class UserAccountEqualityComparer : IEqualityComparer<UserAccount>
	{
		/// <summary>
		/// Checks the equality of two UserAccount instances.
		/// </summary>
		/// <returns>True for equality</returns>
		public bool Equals( UserAccount o1, UserAccount o2 )
		{
			// Two nulls are equal and one null is unequal; otherwise only the ID is compared.
			if ( o1 == null || o2 == null )
				return ( o1 == o2 );
			else return o1.ID == o2.ID;
		}

		/// <summary>
		/// Returns an ID for the user account.
		/// </summary>
		/// <param name="o">UserAccount</param>
		/// <returns>A 32-bit hash code that is applicable in a dictionary or hash set</returns>
		public int GetHashCode( UserAccount o )
		{
			// Hashes the ID alone, so it stays consistent with Equals.
			if ( o == null )
				return 0;
			else
				return o.ID.GetHashCode();
		}
	}
}
