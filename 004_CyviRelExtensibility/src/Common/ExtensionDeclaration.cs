namespace CyviRel.Extensibility.Common
{
	/// <summary>
	/// Base of the declarations an extension gives the server.
	/// </summary>
	public abstract class ExtensionDeclaration : System.MarshalByRefObject
	{
		/// <summary>
		/// Whether the extension is in use.
		/// </summary>
		public abstract bool Enabled { get; }
	}
}
