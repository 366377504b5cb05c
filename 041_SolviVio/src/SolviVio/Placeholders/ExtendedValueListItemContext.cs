namespace SolviVio.Placeholders
{
	/// <summary>
	/// A value list item context bound to a specific value list.
	/// </summary>
	public abstract class ExtendedValueListItemContext : ValueListItemContext
	{
		/// <summary>
		/// The ID of the value list that the items belong to.
		/// </summary>
		public abstract int ValueList { get; }

		/// <summary>
		/// Initialises a new empty instance of the context.
		/// </summary>
		protected ExtendedValueListItemContext()
			: base()
		{
		}
	}
}
