using System.Collections.Generic;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// An expansion context for user groups.
	/// </summary>
	public class UserGroupContext : ExtendedValueListItemContext
	{
		/// <inheritdoc/>
		public override int ValueList => (int)MFBuiltInValueList.MFBuiltInValueListUserGroups;

		/// <inheritdoc />
		public override ExpansionContextType ContextType => ExpansionContextType.UserGroup;

		/// <summary>
		/// Initialises a new empty instance of the value list item context.
		/// </summary>
		public UserGroupContext()
			: base()
		{
		}

		/// <summary>
		/// Initialises a new instance of the value list item context with a set of known values.
		/// </summary>
		/// <param name="groupIds">A list of user group IDs.</param>
		public UserGroupContext( params int?[] groupIds )
			: this()
		{
			// Null or valueless IDs are skipped. The IDs are stored as lookups, and ValueList
			// identifies the user groups list.
			this.AddRange( groupIds );
		}
	}
}
