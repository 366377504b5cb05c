using System;
using System.Collections.Generic;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// For comparing two ObjID instances for equality.
	/// </summary>
	public class ObjIDEqualityComparer : IEqualityComparer<ObjID>
	{
		/// <summary>
		/// Checks the equality of two ObjID instances.
		/// </summary>
		/// <returns>True for equality</returns>
		public bool Equals( ObjID o1, ObjID o2 )
		{
			// Two nulls are equal and one null is unequal.
			if ( o1 == null || o2 == null )
				return ( o1 == o2 );
			
			// Type and ID together identify the object.
			return ( o1.Type == o2.Type && o1.ID == o2.ID );

		}

		/// <summary>
		/// Returns an id for the object id
		/// </summary>
		/// <param name="o">ObjID</param>
		/// <returns>Hash code</returns>
		public int GetHashCode( ObjID o )
		{
			// Combines type and ID, e.g. type 0 and ID 5 give 5, type 1 and ID 5 give 132.
			if ( o == null )
				return 0;
			else
				return o.Type * 127 + o.ID.GetHashCode();
		}
	}
}
