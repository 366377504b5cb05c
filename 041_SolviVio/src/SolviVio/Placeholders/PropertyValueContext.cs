/*
 * Holds property values as an expansion context whose text joins each value's localized text with
 * "; ". It builds same-typed contexts with duplicates removed or copied.
 */
using System.Linq;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An expansion context for property values.
	/// </summary>
	public class PropertyValueContext : ExpansionContext< PropertyValue >
	{
		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.PropertyValue;

		/// <inheritdoc />
		public override string Text => string.Join( "; ", this.Select( pv => pv.GetValueAsLocalizedText() ).ToArray() );

		/// <inheritdoc />
		public override IExpansionContext UniqueValues()
		{
			var toReturn = new PropertyValueContext();
			// No comparer is passed, so two property values count as duplicates only under their
			// default equality.
			foreach ( var item in this.Distinct() )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <inheritdoc />
		public override IExpansionContext Clone()
		{
			var toReturn = new PropertyValueContext();
			// Only the list is new; it holds the same property value instances, so changing one
			// shows in both contexts.
			foreach ( var item in this )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}
	}
}
