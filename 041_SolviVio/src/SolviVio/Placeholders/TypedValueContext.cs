using System;
using System.Linq;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// A context for typed values.
	/// </summary>
	public abstract class TypedValueContext : ExpansionContext< TypedValue >
	{
		/// <summary>
		/// The underlying datatype of the context.
		/// </summary>
		public abstract MFDataType DataType { get; }

		/// <inheritdoc />
		public override string Text => string.Join( "; ", this.Select( tv => tv.DisplayValue ).ToArray() );

		/// <inheritdoc />
		public override TypedValue AssertValidItem( TypedValue item )
		{
			// Ignore null or empty values.
			if ( null == item || item.IsNULL() )
				return null;

			// Null or empty values are dropped before this check, so a mismatched data type only
			// throws for values that actually hold something.
			if ( item.DataType != this.DataType )
				throw new ArgumentException( "Invalid data type." );

			// Defer the base class logic.
			return base.AssertValidItem( item );
		}
	}
}
