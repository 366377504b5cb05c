using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An expansion context for dates.
	/// </summary>
	public class DateContext : TypedValueContext
	{
		/// <inheritdoc />
		public override MFDataType DataType => MFDataType.MFDatatypeDate;

		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.Date;

		/// <inheritdoc />
		public override IExpansionContext UniqueValues()
		{
			// Ensure uniquness by value rather than any object references.
			var toReturn = new DateContext();
			// Dates are compared by value, so equal dates collapse to a single entry, keeping the
			// first.
			foreach ( var item in this.Distinct( new TypedValueEqualityComparer() ) )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <inheritdoc />
		public override IExpansionContext Clone()
		{
			// The copy is shallow, sharing the same TypedValue instances.
			var toReturn = new DateContext();
			foreach ( var item in this )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <summary>
		/// Adds a value to the context.
		/// </summary>
		/// <param name="value">The value to add.</param>
		public void Add( DateTime value )
		{
			// The DateTime is stored with the date data type, so it passes the data type check.
			var item = new TypedValue();
			item.SetValue( this.DataType, value );
			this.Add( item );
		}

		/// <inheritdoc />
		public override IEnumerable<T2> SafeCast< T2 >()
		{
			// Are we supposed to return a list of dates?
			if ( typeof( T2 ) == typeof( DateTime ) )
				return ( IEnumerable<T2> ) ( List<System.DateTime> ) this;

			// Defer to the base class.
			return base.SafeCast< T2 >();
		}

		/// <summary>
		/// Provides a cast to a list of <see cref="DateTime"/> items.
		/// </summary>
		/// <param name="context">A date context.</param>
		public static explicit operator List< DateTime >(
			DateContext context )
		{
			// A null context throws here, because ToDateTimes is called on it directly.
			return context.ToDateTimes()
				.ToList();
		}

		/// <summary>
		/// Converts the current items to date times.
		/// </summary>
		/// <returns>The converted items.</returns>
		public IEnumerable<DateTime> ToDateTimes()
		{
			// This unboxes the raw value directly, with no timestamp conversion, and the sequence
			// is evaluated lazily on each enumeration.
			return this
				.Select( tv => ( DateTime ) tv.Value );
		}
	}
}
