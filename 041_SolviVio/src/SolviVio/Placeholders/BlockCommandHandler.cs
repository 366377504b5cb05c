using SolviVio.Common;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An implementation of <see cref="PlaceholderCommandHandler"/> that provides opening and closing blocks.
	/// </summary>
	public abstract class BlockCommandHandler
		: PlaceholderCommandHandler
	{
		/// <summary>
		/// The block that opens.
		/// </summary>
		public Block OpenedBlock { get; set; }

		/// <summary>
		/// The block that closes.
		/// </summary>
		public Block ClosedBlock { get; set; }

		/// <summary>
		/// Whether this block opens a new level of text.
		/// </summary>
		public virtual bool OpensBlock()
        {
			// Base default is a handler that never opens a block, so overriding types must opt in
			// for block expansion to nest text.
			return false;
        }

		/// <summary>
		/// Whether this block closes another one.
		/// </summary>
		public virtual bool ClosesBlock(
			Block block
		)
        {
			// Returns false for every block by default, so a handler only ends an open block when
			// an override recognises it.
			return false;
        }
	}
}
