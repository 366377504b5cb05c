using System;
using System.Collections.Generic;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// For comparing two ObjVer instances for equality, not comparing version numbers.
	/// </summary>
	public class ObjVerIDEqualityComparer : IEqualityComparer<ObjVer>
	{
		/// <summary>
		/// Checks the equality of two ObjVer instances.
		/// </summary>
		/// <returns>True if the versions are equal</returns>
		public bool Equals( ObjVer o1, ObjVer o2 )
		{
			// Two nulls are equal and one null is unequal.
			if ( o1 == null || o2 == null )
				return ( o1 == o2 );
			
			// Version is ignored, so every version of one object compares equal.
			return ( o1.Type == o2.Type && o1.ID == o2.ID );
		}
		
		/// <summary>
		/// Returns an ID for the ObjVer.
		/// </summary>
		/// <param name="o">ObjVer</param>
		/// <returns>Hash code</returns>
		public int GetHashCode( ObjVer o )
		{
			// Leaves Version out of the hash to stay consistent with Equals.
			if ( o == null )
				return 0;
			else
				return o.Type * 127 + o.ID.GetHashCode();
		}
	}
}
