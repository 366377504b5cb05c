using System.Runtime.InteropServices;

namespace CyviRel.ExternalMailSources.Components
{
	/// <summary>
	/// Contains the common configurations for external mail sources.
	/// </summary>
	[ComVisible(true)]
	public struct ExternalMailSourcesCommonConf
    {
		//
		// This is meant for Oauth2 authentication. This denotes the timeout how long (in milliseconds)
		// the user has time to opena the authentication page and sign on there. If this time passes
		// authentication will fail.
		//
		public int AuthenticationTimeout;


		//
		// This means the server where authentication happens. If this is not described, then
		// the service specified by each implementation is used. There is also a function to
		// provide a list or mail servers considered "trusted".
		//
		// This is not exactly "authentication configuration", but well, it is easier to use the
		// structure to pass the configurations to load time.
		//
		[MarshalAs(UnmanagedType.LPWStr)]
		public string MicrosoftServer;
		/// <summary>
		/// LPWStr makes COM pass each string as a null-terminated UTF-16 pointer.
		/// </summary>
		[MarshalAs(UnmanagedType.LPWStr)]
		public string GoogleServer;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string GoogleImap4Server;

		/// <summary>
		/// Values are in milliseconds.
		/// </summary>
		public int MailServiceTimeout; // This is a timeout in milliseconds for the communications done with the mail service.
		public int MailServiceDownloadTimeout; // similar timeout this time for downloads.

		/// <summary>
		/// Upper limit on concurrently connected sessions.
		/// </summary>
		public int MailSourceMaxConcurrency; // How many session can be connected concurrently. Can be limited due to license limitation or similar.

		//
		// There are not yet any additional types of authentications. Guid is still used in the authentication factory
		// registration database, however, because then there is no need to add separate fiQueryService for authentications.
		// New authentication interface GUID can just be added.
		//

		public long Dummy;
		//
		// New parameters must be added to the tail of the struct. Old custom authentication / mail source
		// implementations will ignore the additional parameters and they will get their old format structure
		// (so then they don't need to change anything).
		//
	}
}
