namespace SolviVio.Core
{
	/// <summary>
	/// The permission a caller needs to execute a vault extension method.
	/// </summary>
	public enum MFExtensionPermission
	{
		/// <summary>
		/// No extra permission is required.
		/// </summary>
		MFPermissionNone = 0
	}
}
