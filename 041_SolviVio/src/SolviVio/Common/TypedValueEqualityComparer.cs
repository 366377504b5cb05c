using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Comparator for TypedValues. Null values are counted as equal.
	/// </summary>
	public class TypedValueEqualityComparer : IEqualityComparer<MFilesAPI.TypedValue>
	{
		/// <summary>
		/// Used to validate that two TypedValue instances are equal.
		/// </summary>
		/// <param name="tv1">TypedValue 1</param>
		/// <param name="tv2">TypedValue 2</param>
		/// <returns>True if there is equality</returns>
		public bool Equals( TypedValue tv1, TypedValue tv2 )
		{
			// Two nulls are equal and one null is unequal, before IsEqual is ever called.
			if ( tv1 == null && tv2 == null )
				return true;
			if ( ( tv1 == null ) ^ ( tv2 == null ) ) // This checks for 'exclusive or'
				return false;
			return ( tv1.IsEqual( tv2, EqualityCompareOptions.Default ) );
		}

		/// <summary>
		/// Returns a hash value for a given TypedValue
		/// </summary>
		/// <param name="tv">TypedValue</param>
		/// <returns>Id</returns>
		public int GetHashCode( TypedValue tv )
		{
			if ( tv == null )
				return 0;
			// NULL values of the same data type share one hash code.
			if ( tv.IsNULL() )
				return new Tuple<int, object>( (int)tv.DataType, null ).GetHashCode();
			if ( tv.DataType == MFDataType.MFDatatypeLookup )
			{
				var lookup = tv.GetValueAsLookup();
				// Hashes the lookup's object type, item and version.
				return new Tuple<int, object>( (int)tv.DataType, new Tuple<int, int, int>( lookup.ObjectType, lookup.Item, lookup.Version ) ).GetHashCode();
			}
			else if ( tv.DataType == MFDataType.MFDatatypeMultiSelectLookup )
			{
				var lookups = tv.GetValueAsLookups();
				// Builds an array of tuples for the lookups; this hash combines the tuples' hash
				// codes regardless of their order.
				var expressions = lookups.Cast<Lookup>().Select( l => new Tuple<int, int, int>( l.ObjectType, l.Item, l.Version ) ).ToArray();
				return new Tuple<int, object>( (int)tv.DataType, expressions.Aggregate( 0, ( h, e ) => unchecked( h + e.GetHashCode() ) ) ).GetHashCode();
			}
			else
				// Just generate an ID using the data type and the string value
				return new Tuple<int, object>( (int)tv.DataType, tv.Value ).GetHashCode();
		}
	}
}
