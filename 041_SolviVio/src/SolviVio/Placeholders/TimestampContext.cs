using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An expansion context for timestamps (date and time).
	/// </summary>
	public class TimestampContext : TypedValueContext
	{
		/// <inheritdoc />
		public override MFDataType DataType => MFDataType.MFDatatypeTimestamp;

		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.Timestamp;

		/// <inheritdoc />
		public override IExpansionContext UniqueValues()
		{
			// Ensure uniquness by value rather than any object references.
			var toReturn = new TimestampContext();
			// Timestamps are compared by value, so equal date-and-time values collapse to a single
			// entry, keeping the first.
			foreach ( var item in this.Distinct( new TypedValueEqualityComparer() ) )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <inheritdoc />
		public override IExpansionContext Clone()
		{
			// The copy is shallow, sharing the same TypedValue instances and keeping their order.
			var toReturn = new TimestampContext();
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
			// The DateTime is stored with the timestamp data type, so it passes the data type
			// check in AssertValidItem.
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
		/// <param name="context">A timestamp context.</param>
		public static explicit operator List< DateTime >(
			TimestampContext context )
		{
			// Unlike the casts in the other contexts, a null context here gives a null list rather
			// than an exception.
			if ( context == null )
				return null;
			return context.ToDateTimes()
				.ToList();
		}

		/// <summary>
		/// Converts the current items to date times.
		/// </summary>
		/// <returns>The converted items.</returns>
		public IEnumerable<DateTime> ToDateTimes()
		{
			// Each value is read as a timestamp and converted with DateTimeKind.Local, so the
			// results carry Local kind. The sequence is lazy and is evaluated again on every
			// enumeration.
			return this
				.Select( tv => tv.GetValueAsTimestamp().ToDateTime( DateTimeKind.Local ) );
		}
	}
}
