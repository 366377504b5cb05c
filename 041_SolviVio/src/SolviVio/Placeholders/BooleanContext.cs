using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An expansion context for boolean values.
	/// </summary>
	public class BooleanContext : TypedValueContext
	{
		/// <inheritdoc />
		public override MFDataType DataType => MFDataType.MFDatatypeBoolean;

		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.Boolean;

		/// <inheritdoc />
		public override IExpansionContext UniqueValues()
		{
			// Ensure uniquness by value rather than any object references.
			var toReturn = new BooleanContext();
			// Values are compared by value, so any number of true and false entries reduces to at
			// most two items.
			foreach ( var item in this.Distinct( new TypedValueEqualityComparer() ) )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <inheritdoc />
		public override IExpansionContext Clone()
		{
			// The copy is shallow: the new context refers to the same TypedValue instances, in the
			// same order.
			var toReturn = new BooleanContext();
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
		public void Add( bool value )
		{
			// The bool is wrapped in a boolean-typed TypedValue, so it passes the data type check.
			var item = new TypedValue();
			item.SetValue( this.DataType, value );
			this.Add( item );
		}

		/// <inheritdoc />
		public override IEnumerable<T2> SafeCast< T2 >()
		{
			// Are we supposed to return a list of booleans?
			if ( typeof( T2 ) == typeof( bool ) )
				return ( IEnumerable<T2> ) ( List<System.Boolean> ) this;

			// Defer to the base class.
			return base.SafeCast< T2 >();
		}

		/// <summary>
		/// Provides a cast to a list of <see cref="bool"/> items.
		/// </summary>
		/// <param name="context">A boolean context.</param>
		public static explicit operator List< bool >(
			BooleanContext context )
		{
			// This unboxing cast requires every stored value to be a boxed bool.
			return context
				.Select( tv => ( bool ) tv.Value )
				.ToList();
		}
	}
}
