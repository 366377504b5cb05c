using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An expansion context for objects.
	/// </summary>
	public class ObjectContext : ExpansionContext< ObjVerEx >
	{
		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.ObjectReference;

		/// <inheritdoc />
		public override string Text => string.Join( "; ", this.Select( o => o.Title ).ToArray() );

		/// <inheritdoc />
		public override IExpansionContext UniqueValues()
		{
			// Distinct here uses the default equality of ObjVerEx, so whether two entries for the
			// same object count as duplicates depends on that type's own equality rather than on a
			// value comparer as in the typed value contexts.
			var toReturn = new ObjectContext();
			foreach ( var item in this.Distinct() )
			{
				// Items keep their first-seen order, because Distinct yields each retained element
				// in the order it was enumerated.
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <inheritdoc />
		public override IExpansionContext Clone()
		{
			// This is a shallow copy: the new context holds the same ObjVerEx instances, so
			// changes to an item are seen through both contexts.
			var toReturn = new ObjectContext();
			foreach ( var item in this )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <summary>
		/// Adds values from the typed value's (multi-item object) lookups.
		/// </summary>
		/// <param name="vault">The vault from which to reference the lookups.</param>
		/// <param name="typedValue">The typed value containing the items.</param>
		public void AddFromTypedValue( Vault vault, TypedValue typedValue )
		{
			// Each lookup of a multi-item value becomes its own entry, so a value holding three
			// lookups adds three objects to this context.
			foreach ( Lookup lookup in typedValue.GetValueAsLookups() )
				this.AddFromLookup( vault, lookup );
		}

		/// <summary>
		/// Adds values from the lookups.
		/// </summary>
		/// <param name="vault">The vault from which to reference the lookups.</param>
		/// <param name="lookup">The lookup to add.</param>
		public void AddFromLookup( Vault vault, Lookup lookup )
		{
			// Null lookups are skipped silently rather than wrapped, so callers may pass lookups
			// straight from a property without checking them first.
			if ( null == lookup )
				return;
			this.Add( new ObjVerEx( vault, lookup ) );
		}

		/// <inheritdoc />
		public override IEnumerable<T2> SafeCast< T2 >()
		{
			// Are we supposed to return a list of lookups?
			if ( typeof( T2 ) == typeof( Lookup ) )
				return ( IEnumerable<T2> ) ( List<Lookup> ) this;

			// Are we supposed to return a list of typed values?
			if ( typeof( T2 ) == typeof( TypedValue ) )
				return ( IEnumerable<T2> ) ( List<TypedValue> ) this;

			// Defer to the base class.
			return base.SafeCast< T2 >();
		}

		/// <summary>
		/// Provides a cast to a list of <see cref="Lookup"/> items.
		/// </summary>
		/// <param name="context">An object context.</param>
		public static explicit operator List<Lookup>(
			ObjectContext context )
		{
			// Each object is converted to a lookup in enumeration order, so the list lines up
			// index for index with this context.
			return context
				.Select( o => o.ToLookup() )
				.ToList();
		}

		/// <summary>
		/// Provides a cast to a list of <see cref="TypedValue"/> items.
		/// </summary>
		/// <param name="context">An object context.</param>
		public static explicit operator List<TypedValue>(
			ObjectContext context )
		{
			return context
				.Select( o =>
				{
					// SetValueToLookup is called through the ITypedValue interface, and the result
					// is cast back to TypedValue before it goes into the list.
					var typedValue = new TypedValue() as ITypedValue;
					typedValue.SetValueToLookup( o.ToLookup() );
					return typedValue as TypedValue;
				} )
				.ToList();
		}
	}
}
