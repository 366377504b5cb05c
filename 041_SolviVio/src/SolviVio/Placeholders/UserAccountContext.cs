using System.Collections.Generic;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An expansion context for user accounts.
	/// </summary>
	public class UserAccountContext : ExtendedValueListItemContext
	{
		/// <inheritdoc/>
		public override int ValueList => (int)MFBuiltInValueList.MFBuiltInValueListUsers;

		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.ValueListItem;

		/// <summary>
		/// Initialises a new empty instance of the value list item context.
		/// </summary>
		public UserAccountContext()
			: base()
		{
		}

		/// <summary>
		/// Initialises a new instance of the value list item context with a set of known values.
		/// </summary>
		/// <param name="userIds">A list of user IDs.</param>
		public UserAccountContext( params int?[] userIds )
			: this()
		{
			// Null or valueless IDs are skipped. The IDs are stored as lookups, and ValueList
			// identifies the users list.
			this.AddRange( userIds );
		}
	}
}
