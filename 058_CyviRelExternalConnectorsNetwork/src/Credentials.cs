using System;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Credentials of a signed-in user: the names given at sign-in and the logon token that the
	/// session impersonates. Disposing closes the token.
	/// </summary>
	public class Credentials : IDisposable
	{
		public string UserName { get; set; }

		public string Password { get; set; }

		public string UserDomain { get; set; }

		public SafeLoginHandle UserToken { get; set; }

		public void Dispose()
		{
			this.UserToken?.Dispose();
		}
	}
}
