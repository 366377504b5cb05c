namespace CyviRel.ExternalMailSources
{
	/// <summary>
	/// One major difference between the "vault-embedded" external mail sources and custom 
	/// implementations. Custom implementations use COM interfaces with error codes, whereas
	/// the .net interfaces just throw exceptions instead. It seems that COM environment/libraries
	/// are not able to propagate the exact exceptions to the caller. We could potentially use an
	/// intemediary dll wrapping the exceptions to error codes. This could offer additional benefit
	/// of just allowing hiding the implementation exceptions, so that they are never communicated 
	/// to the user. However, then we would add complexity to current trust model by adding a dll 
	/// that can be changed separately from other binaries. So, this idea was abandoned.
	/// 
	/// This... this just exposes too much information to the user and dll provider (potentially malicious),
	/// however, can't solve that problem at this time (hide detailed exceptions). Need to consider in future
	/// design options.
	/// 
	/// This class simplifies that error management issue by throwing exceptions instead of returning
	/// error codes. This should allow the same interface to be available both for .NET and COM 
	/// exposing classes (e.g. with or without error handling).
	/// </summary>
	public enum MailSourceError
	{
		/// <summary>
		/// The numbers are stable codes seen by COM callers, so existing values must not change;
		/// new codes go at the end.
		/// </summary>
		Generic = 0,

		UnsupportedOauth2Service = 1,
		UnsupportedAuthenticationType  = 2,
		InvalidAccessToken = 3,
		UnsupportedMailSourceType = 4,
		UnsupportedOauth2Type = 5,
		UnsupportedProtocolForMailSource = 6,
		AuthenticationFailed = 7,
		AuthenticationTimeout = 8,
		JsonSerialization = 9,
		JsonDeserialization = 10,
		/// <summary>
		/// The token cache classes report read and write failures with these two codes.
		/// </summary>
		TokenCacheSerialization = 11,
		TokenCacheDeserialization = 12,
		/// <summary>
		/// Separate from the deserialization error so a caller can tell "never signed in" from
		/// corrupt data.
		/// </summary>
		TokenCacheEmpty = 13,
		NoSession = 14,

		/// <summary>
		/// From here on, codes match the IExternalMailSource operations one to one.
		/// </summary>
		Logging = 15,
		OpenSession = 16,
		CloseSession = 17,
		SelectFolder = 18,
		ListFolders = 19,
		GetMessageUIDs = 20,
		DownloadMessage = 21,
		IsLoggedIn = 22,
		DeleteMessage = 23,
		UploadMessage = 24,
		RemoveAttachments = 25,
		CreateModule = 26
	}
}
