using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An expansion context for floating point values.
	/// </summary>
	public class FloatContext : TypedValueContext
	{
		/// <inheritdoc />
		public override MFDataType DataType => MFDataType.MFDatatypeFloating;

		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.Float;

		/// <summary>
		/// An expansion context for floating point values.
		/// </summary>
		public FloatContext()
			: base()
		{
		}

		/// <summary>
		/// An expansion context for floating point values.
		/// </summary>
		/// <param name="values">Values to initialise the context with.</param>
		public FloatContext( params double[] values )
			: this()
		{
			// A null params array is tolerated, because AddRange ignores a null sequence.
			this.AddRange( values );
		}

		/// <summary>
		/// An expansion context for floating point values.
		/// </summary>
		/// <param name="values">Values to initialise the context with.</param>
		public FloatContext( IEnumerable< double > values )
			: this()
		{
			// A null sequence leaves the context empty instead of throwing.
			this.AddRange( values );
		}

		/// <inheritdoc />
		public override IExpansionContext UniqueValues()
		{
			// Ensure uniquness by value rather than any object references.
			var toReturn = new FloatContext();
			// Values are compared by value, so separate TypedValues that both hold 1.5 collapse to
			// one entry; the first occurrence is kept.
			foreach ( var item in this.Distinct( new TypedValueEqualityComparer() ) )
				toReturn.Add( item );
			return toReturn;
		}

		/// <inheritdoc />
		public override IExpansionContext Clone()
		{
			// The copy is shallow, sharing the same TypedValue instances, and items keep their
			// original order.
			var toReturn = new FloatContext();
			foreach ( var item in this )
				toReturn.Add( item );
			return toReturn;
		}

		/// <summary>
		/// Adds a floating point value to the context.
		/// </summary>
		/// <param name="value">The value to add.</param>
		public void Add( double value )
		{
			// The double is wrapped in a floating-type TypedValue, so it matches this context's
			// data type and passes validation.
			var item = new TypedValue();
			item.SetValue( this.DataType, value );
			this.Add( item );
		}

		/// <summary>
		/// Adds a list of double values.
		/// </summary>
		/// <param name="values">List of doubles.</param>
		public void AddRange( IEnumerable< double > values )
		{
			// A null sequence is ignored. Each element goes through Add individually, so
			// validation runs once for every value.
			if ( null != values )
				foreach ( var value in values )
					this.Add( value );
		}

		/// <inheritdoc />
		public override IEnumerable<T2> SafeCast< T2 >()
		{
			// Are we supposed to return a list of doubles?
			if ( typeof( T2 ) == typeof( double ) )
				return ( IEnumerable<T2> ) ( List<System.Double> ) this;

			// Defer to the base class.
			return base.SafeCast< T2 >();
		}

		/// <summary>
		/// Provides a cast to a list of <see cref="double"/> items.
		/// </summary>
		/// <param name="context">A floating point context.</param>
		public static explicit operator List<double>(
			FloatContext context )
		{
			// This is an unboxing cast, so it works only while every stored value is a boxed
			// double; a boxed float or int would throw.
			return context
				.Select( tv => ( double ) tv.Value )
				.ToList();
		}
	}
}
