/*
 * Holds compile-time constants for the build's version numbers, their string forms, and product
 * and legal text, so other code can use them as literals.
 */
namespace SolviVio
{
	class VersionInfo
	{
		/// <summary>
		/// The four numeric parts, major to patch, appear in this order in VERSION_STRING.
		/// </summary>
		public const int MAJOR_VERSION = 26;
		public const int MINOR_VERSION = 6;
		public const int BUILD_NUMBER = 730;
		public const int PATCH_NUMBER = 6;
		public const string VERSION_STRING = "26.6.730.6";
		public const string VERSION_STRING_WITH_UNDERSCORES = "26_6_730_1";
		public const string COMMENTS = "";
		public const string COMPANY_NAME = "Contoso Ltd";
		public const string LEGAL_COPYRIGHT = "Copyright Contoso Ltd";
		public const string LEGAL_TRADEMARKS = "Contoso is a registered trademark of Contoso Ltd.";
		public const string PRIVATE_BUILD = "";
		public const string PRODUCT_NAME = "Contoso Vault Application Framework";
		public const string SPECIAL_BUILD = "";
	}
}
