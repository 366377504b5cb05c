namespace CyviRel.Extensibility.Authentication
{
	/// <summary>
	/// The special users whose authentication data a connection keeps.
	/// </summary>
	public enum ExtensionAuthenticationSpecialUserType
	{
		CommonAccount,
		Common = CommonAccount,
		IndexAccount,
		PermissionsAccount,
		// Other names callers use for the members above.
		Indexer = IndexAccount,
		PermissionsRetriever = PermissionsAccount
	}
}
