namespace CyviRel.ServerBackends.Common.Utils
{
    /// <summary>
    /// Fixed ids shared with the vault; changing a value points code at a different property or
    /// class.
    /// </summary>
    public static class MFConstants
	{
		public const int MFBuiltInPropertyDefClass = 100;

		//Level 1. Name or title
		public const int MFBuiltInPropertyDefNameOrTitle = 0;

		//Level 1. Creation time
		public const int MFBuiltInPropertyDefCreated = 20;

		//Level 1. Last modification time
		public const int MFBuiltInPropertyDefLastModified = 21;

		//Level 1. Whether the object has a single file or multiple files
		public const int MFBuiltInPropertyDefSingleFile = 22;

		//Level 1. Last modified by
		public const int MFBuiltInPropertyDefLastModifiedBy = 23;

		//Level 1. Created by
		public const int MFBuiltInPropertyDefCreatedBy = 25;

		/// <summary>
		/// Level 1. Deleted flag.
		/// </summary>
		public const int MFBuiltInPropertyDefDeleted = 27;

		//Level 3. For internal object types that are not extended and that do not have a class property.
		public const int MFBuiltInObjectClassNotSet = -2;

		//Level 3. Value lists are based on this built-in class.
		public const int MFBuiltInValueListClass = 1;

		//Level 3. Value list items based on this value list will get their values from the built-in internal user database. The GetValueListItemsWithProperties method can be used to retrieve user details, including group memberships, as properties.
		public const int MFBuiltInValueListUsers = 6;
    }
}
