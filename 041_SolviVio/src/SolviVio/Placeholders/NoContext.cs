using MFilesAPI;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// Shared <see cref="IExpansionContext"/> containing no items.
	/// </summary>
	public class NoContext : TypedValueContext
	{
		/// <summary>
		/// An instance of the no context.
		/// </summary>
		public static readonly NoContext Instance = new NoContext();

		/// <inheritdoc />
		private NoContext()
			: base()
		{
			
		}

		/// <inheritdoc />
		public override MFDataType DataType => MFDataType.MFDatatypeUninitialized;

		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.None;

		/// <inheritdoc />
		public override IExpansionContext UniqueValues()
		{
			// There is only ever one instance.
			return NoContext.Instance;
		}

		/// <inheritdoc />
		public override IExpansionContext Clone()
		{
			// There is only ever one instance.
			return NoContext.Instance;
		}

		/// <inheritdoc />
		public override TypedValue AssertValidItem( TypedValue item )
		{
			// Never to be assigned any value.
			return null;
		}

		/// <inheritdoc />
		public override bool IsReadOnly => true;
	}
}
