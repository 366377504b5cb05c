namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Identities that refer to the latest version of an object, whichever it is when the request
	/// is served.
	/// </summary>
	public static class Latest
	{
		public static ObjectVersionIdentity ObjectVersionIdentity( string type, string id ) =>
			ExternalRepositories.ObjectVersionIdentity.Latest( type, id );
	}
}
