namespace CyviRel.Common
{
	/// <summary>
	/// Feature flags of the product. A flag that has not been switched on counts as off.
	/// </summary>
	internal static class FlaggedFeatures
	{
		internal static class Server
		{
			/// <summary>
			/// When on, SAML 2.0 sign-in is refused everywhere (client, server and web).
			/// </summary>
			public static bool DisableSAMLAuthentication { get; set; }
		}
	}
}
