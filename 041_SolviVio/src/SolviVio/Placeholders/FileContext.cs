/*
 * Holds object files as an expansion context whose text is their display names joined by "; ". It
 * can build a new context of the same type with duplicates removed, or a plain copy.
 */
using System.Linq;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An expansion context for object files.
	/// </summary>
	public class FileContext : ExpansionContext< FileClass >
	{
		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.File;

		/// <inheritdoc />
		public override string Text => string.Join( "; ", this.Select( f => f.DisplayName ).ToArray() );

		/// <inheritdoc />
		public override IExpansionContext UniqueValues()
		{
			var toReturn = new FileContext();
			// Distinct is given no comparer here, so duplicates are judged by the file objects'
			// default equality, not by value.
			foreach ( var item in this.Distinct() )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}

		/// <inheritdoc />
		public override IExpansionContext Clone()
		{
			var toReturn = new FileContext();
			foreach ( var item in this )
			{
				toReturn.Add( item );
			}
			return toReturn;
		}
	}
}
