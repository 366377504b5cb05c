namespace CyviRel.Extensibility.Authentication
{
	/// <summary>
	/// The special users whose authentication data a connection keeps.
	/// </summary>
	public enum ExtensionAuthenticationSpecialUserType
	{
		CommonAccount,
		IndexAccount,
		PermissionsAccount
	}
}
