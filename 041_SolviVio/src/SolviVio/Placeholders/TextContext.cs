using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An expansion context for text.
	/// </summary>
	public class TextContext : TypedValueContext
	{
		/// <inheritdoc />
		public override MFDataType DataType => MFDataType.MFDatatypeText;

		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.Text;

		/// <inheritdoc />
		public override IExpansionContext UniqueValues()
		{
			// Ensure uniquness by value rather than any object references.
			var toReturn = new TextContext();
			// TypedValueEqualityComparer compares by value, so two separate TypedValue instances
			// holding the same text collapse to one entry, and the first one seen is kept.
			foreach ( var item in this.Distinct( new TypedValueEqualityComparer() ) )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <inheritdoc />
		public override IExpansionContext Clone()
		{
			// Items are re-added through Add, so any conversion in Add runs again; the copy shares
			// the same TypedValue instances.
			var toReturn = new TextContext();
			foreach ( var item in this )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <inheritdoc />
		public override void Add( TypedValue item )
		{
			// Handle automatic translations to the data type supported by the context.
			switch ( item.DataType )
			{
				// Multi-line text is copied into a new single-line text value, so it passes the
				// data type check in AssertValidItem; without this it would throw "Invalid data
				// type."
				case MFDataType.MFDatatypeMultiLineText:
					var newItem = new TypedValue();
					newItem.SetValue( this.DataType, item.Value );
					base.Add( newItem );
					break;
				// Any other data type is passed on unchanged and left to the base validation.
				default:
					base.Add( item );
					break;
			}
		}

		/// <summary>
		/// Adds a value to the context.
		/// </summary>
		/// <param name="value">The value to add.</param>
		public void Add( string value )
		{
			// The string is wrapped in a text-typed value and then routed through Add, so it gets
			// the same handling as any other item.
			var item = new TypedValue();
			item.SetValue( this.DataType, value );
			this.Add( item );
		}

		/// <inheritdoc />
		public override IEnumerable<T2> SafeCast< T2 >()
		{
			// Are we supposed to return a list of strings?
			if ( typeof( T2 ) == typeof( string ) )
				return ( IEnumerable<T2> ) ( List<System.String> ) this;

			// Defer to the base class.
			return base.SafeCast< T2 >();
		}

		/// <summary>
		/// Provides a cast to a list of <see cref="string"/> items.
		/// </summary>
		/// <param name="context">A text context.</param>
		public static explicit operator List< string >(
			TextContext context )
		{
			// This cast assumes every stored value is a string; a value of any other kind would
			// throw InvalidCastException here.
			return context
				.Select( tv => ( string ) tv.Value )
				.ToList();
		}
	}
}
