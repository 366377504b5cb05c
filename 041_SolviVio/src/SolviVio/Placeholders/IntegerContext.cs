using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An expansion context for integer values.
	/// </summary>
	public class IntegerContext : TypedValueContext
	{
		/// <inheritdoc />
		public override MFDataType DataType => MFDataType.MFDatatypeInteger;

		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.Integer;

		/// <summary>
		/// An expansion context for integer values.
		/// </summary>
		public IntegerContext()
			: base()
		{
		}

		/// <summary>
		/// An expansion context for integer values.
		/// </summary>
		/// <param name="values">Values to initialise the context with.</param>
		public IntegerContext( params int[] values )
			: this()
		{
			// A null params array is tolerated, because AddRange ignores a null sequence.
			this.AddRange( values );
		}

		/// <summary>
		/// An expansion context for integer values.
		/// </summary>
		/// <param name="values">Values to initialise the context with.</param>
		public IntegerContext( IEnumerable<int> values )
			: this()
		{
			// A null sequence leaves the context empty instead of throwing.
			this.AddRange( values );
		}

		/// <inheritdoc />
		public override IExpansionContext UniqueValues()
		{
			// Ensure uniquness by value rather than any object references.
			var toReturn = new IntegerContext();
			// Integers are compared by value, so adding 5 twice as separate TypedValues yields a
			// single 5, placed at its first position.
			foreach ( var item in this.Distinct( new TypedValueEqualityComparer() ) )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <inheritdoc />
		public override IExpansionContext Clone()
		{
			// The copy is shallow: the new context refers to the same TypedValue instances.
			var toReturn = new IntegerContext();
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
		public void Add( int value )
		{
			// The integer is wrapped in a TypedValue of this context's data type, so it always
			// passes the data type check.
			var item = new TypedValue();
			item.SetValue( this.DataType, value );
			this.Add( item );
		}

		/// <summary>
		/// Adds a list of integer values.
		/// </summary>
		/// <param name="values">List of integers.</param>
		public void AddRange( IEnumerable<int> values )
		{
			// A null sequence is ignored rather than raising an exception. Each element goes
			// through Add one at a time, in order.
			if ( null != values )
				foreach ( var value in values )
					this.Add( value );
		}

		/// <inheritdoc />
		public override IEnumerable<T2> SafeCast< T2 >()
		{
			// Are we supposed to return a list of integers?
			if ( typeof( T2 ) == typeof( int ) )
				return ( IEnumerable<T2> ) ( List<System.Int32> ) this;

			// Defer to the base class.
			return base.SafeCast< T2 >();
		}

		/// <summary>
		/// Provides a cast to a list of <see cref="int"/> items.
		/// </summary>
		/// <param name="context">An integer context.</param>
		public static explicit operator List< int >(
			IntegerContext context )
		{
			// This is an unboxing cast, so it succeeds only while every stored value is a boxed
			// int.
			return context
				.Select( tv => ( int ) tv.Value )
				.ToList();
		}
	}
}
