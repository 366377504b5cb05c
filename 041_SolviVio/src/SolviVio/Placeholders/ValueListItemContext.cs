using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An expansion context for value list items.
	/// </summary>
	public class ValueListItemContext : TypedValueContext
	{
		/// <inheritdoc />
		public override MFDataType DataType => MFDataType.MFDatatypeLookup;

		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.ValueListItem;

		/// <summary>
		/// Initialises a new empty instance of the value list item context.
		/// </summary>
		public ValueListItemContext()
			: base()
		{
		}

		/// <summary>
		/// Initialises a new instance of the value list item context with a set of known values.
		/// </summary>
		/// <param name="items">A list of typed values.</param>
		public ValueListItemContext( params TypedValue[] items )
			: this()
		{
			// Null entries are skipped by AddRange, and each remaining value is split into
			// single-lookup items.
			this.AddRange( items );
		}

		/// <summary>
		/// Initialises a new instance of the value list item context with a set of known values.
		/// </summary>
		/// <param name="ids">A list of item IDs.</param>
		public ValueListItemContext( params int?[] ids )
			: this()
		{
			// IDs without a value are skipped, so new ValueListItemContext(1, null, 2) holds two
			// items.
			this.AddRange( ids );
		}

		/// <inheritdoc />
		public override IExpansionContext UniqueValues()
		{
			// Ensure uniquness by value rather than any object references.
			var toReturn = new ValueListItemContext();
			// Uniqueness works per single-lookup item, which is possible because Add has already
			// split multi-lookup values apart.
			foreach ( var item in this.Distinct( new TypedValueEqualityComparer() ) )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <inheritdoc />
		public override IExpansionContext Clone()
		{
			// Clone re-adds each item through Add, which splits it again; since every stored item
			// already holds one lookup, each one copies as a single item.
			var toReturn = new ValueListItemContext();
			foreach ( var item in this )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <inheritdoc />
		public override void Add(
			TypedValue item )
		{
			// It is wrong to assume that a context of 'Value List Item' means that there
			//   could only be one value list item in the TypedValues.  In fact, we have an entire
			//   class dedicated to providing access to Value List Items, but only one TypedValue,
			//   which would present only one out of the potential many.  Because of this, we
			//   work around this by going through the Lookups from the item and building Value List Item only
			//   TypedValue objects from each of them (so each will only contain one).
			foreach ( Lookup lookup in item.GetValueAsLookups() )
			{
				// Pass each single-lookup item into the expansion context chain so uniqueness gets enforced
				//  and our items get put back into the right place.
				var newItem = new TypedValue();
				// Each new value holds exactly one lookup, so a value holding 3 lookups adds 3
				// items and the list casts map one item to one lookup.
				newItem.SetValueToLookup( lookup );
				// base.Add is called for each single lookup, so the base class's add handling
				// still runs for every item.
				base.Add( newItem );
			}
		}


		/// <summary>
		/// Adds a value to the context.
		/// </summary>
		/// <param name="value">The value to add.</param>
		public void Add(
			int value )
		{
			// The ID is stored as a lookup-typed value and then routed through Add, which splits
			// it into single-lookup items like any other value.
			var item = new TypedValue();
			item.SetValue( this.DataType, value );
			this.Add( item );
		}

		/// <summary>
		/// Adds a list of typed values.
		/// </summary>
		/// <param name="items">List of typed values.</param>
		public void AddRange(
			params TypedValue[] items )
		{
			// A null array and null elements are both skipped, so neither can reach Add.
			if ( null != items )
				foreach ( var item in items )
					if ( null != item )
						this.Add( item );
		}

		/// <summary>
		/// Adds a list of item ids.
		/// </summary>
		/// <param name="ids">List of ids.</param>
		public void AddRange(
			params int?[] ids )
		{
			// A null array and IDs with no value are skipped.
			if ( null != ids )
				foreach ( var id in ids )
					if ( id.HasValue )
						this.Add( id.Value );
		}

		/// <inheritdoc />
		public override IEnumerable<T2> SafeCast<T2>()
		{
			// Are we supposed to return a list of lookups?
			if (typeof(T2) == typeof(Lookup))
				return (IEnumerable<T2>)(List<Lookup>)this;

			// Defer to the base class.
			return base.SafeCast<T2>();
		}

		/// <summary>
		/// Provides a cast to a list of <see cref="Lookup"/> items.
		/// </summary>
		/// <param name="context">A value list item context.</param>
		public static explicit operator List< Lookup >(
			ValueListItemContext context )
		{
			// Each stored item holds exactly one lookup, which is why reading a single lookup per
			// item loses nothing.
			return context
				.Select( tv => tv.GetValueAsLookup() )
				.ToList();
		}
	}
}
