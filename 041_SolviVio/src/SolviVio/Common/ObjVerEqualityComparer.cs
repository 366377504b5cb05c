using System;
using System.Collections.Generic;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// For comparing two ObjVer
	/// </summary>
	public class ObjVerEqualityComparer : IEqualityComparer<ObjVer>
	{
		/// <summary>
		/// Checks the equality of two ObjVer
		/// </summary>
		/// <returns>Equality</returns>
		public bool Equals( ObjVer o1, ObjVer o2 )
		{
			// Two nulls are equal; otherwise type, ID and version must all match.
			if ( o1 == null || o2 == null )
				return ( o1 == o2 );
			else
				return ( o1.Type == o2.Type && o1.ID == o2.ID && o1.Version == o2.Version );

		}

		/// <summary>
		/// Generates an id for a given object version
		/// </summary>
		/// <param name="o">ObjVer</param>
		/// <returns>Hash code</returns>
		public int GetHashCode( ObjVer o )
		{
			// Type 1, ID 2, version 3 gives (127 + 2) * 127 + 3 = 16386.
			if ( o == null )
				return 0;
			else
				return ( o.Type * 127 + o.ID ) * 127 + o.Version.GetHashCode();
		}
	}
}
