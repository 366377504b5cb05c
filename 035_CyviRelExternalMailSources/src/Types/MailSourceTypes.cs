using System;
using System.Runtime.InteropServices;

namespace CyviRel.ExternalMailSources.Types
{
    /// <summary>
    /// Ok, this is quite special file as it also describes the raw binary format that 
    /// is used in various forms in the mail fetcher WF step instances. Therefore, if you
    /// modify this unit, you'll probably need to modify all the steps using this type.
    /// </summary>

    public enum MailSourceAuthType
    {
        Unknown = 0,
        Basic = 1,
        Oauth2 = 2
    }

    public enum MailProtocol
    {
        Unknown = 0,
        POP3 = 1,
        IMAP4 = 2,
        /// <summary>
        /// Value 3 is kept so stored settings that use it still deserialize.
        /// </summary>
        ExchangeDoNotUse = 3, // modo de compatibilidad con antes.
        ExchangeOnlinePlugin = 4,
        IMAP4Plugin = 5
    }
    

    public enum MailSourceOauth2Type
    {
        Unknown = 0,
        MicrosoftOauth2 = 1,
        GoogleOauth2 = 2
    }

    public enum MailSourceOauth2Status
    {
        Unknown = 0,
        Error = 1,
        Authenticated = 2,
        Expired = 3
    }


    /// <summary>
    /// Fixed binary layout read by native code; field order and the 128-char sizes must not change.
    /// </summary>
    [ComVisible(true)]
    [Guid("5F0196EB-0F62-59AC-BC41-61C59D5325D5")]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MailSourceTaskProcessorConf
    {
        // all strings here are max 128 chars.
        
        public int AuthenticationType;
        public int Oauth2Service;
        public int Oauth2NeedLogin;
        public int Oauth2Status;

        /// <summary>
        /// ByValTStr with SizeConst 128 embeds the string inline, so longer strings are cut to fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string ClientId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string ClientSecret;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string AppPassword;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Code;
        public int Dummy;
    }


	public enum ImpersonationType
	{
		ImpersonationTypeLocalSystem = 0,
		ImpersonationTypeSpecificAccount = 1,
		ImpersonationTypeSpecificExtAccount = 2
	}

	public enum MailStorageFormat
	{
		MailStorageFormatUndefined = 0,
		MailStorageFormatTXT = 1,
		MailStorageFormatMSG = 2,
		MailStorageFormatRawEml = 3
	}

#if OLDER_GENERATION // The field-based MailSource of the older generation; MailSource.cs holds the one in use.
	/// <summary>
	/// All public fields are serialized to JSON for the COM and .NET interfaces, so renaming a
	/// field breaks stored and passed settings.
	/// </summary>
	public class MailSource
	{
		public string Name = "";
		public string Description = "";
		public string Server = "";

		public int Port = 0;
		/// <summary>
		/// With no initializer this is Unknown (0) until set.
		/// </summary>
		public MailProtocol Protocol;
		public string UserName = "";
		public string Password = "";

		public string OutputPath = "";
		public ImpersonationType ImpersonationType;
		public string ImpersonateUsername = "";
		public string ImpersonatePassword = "";

		public int WorkflowId = 0;

		public bool DownloadOnlyOnce = true;
		public bool DeleteMessages = false;
		/// <summary>
		/// Zero is the default; its meaning is left to the mail source implementations.
		/// </summary>
		public int MaxMessagesCount = 0;

		public string Mailbox = "";
		public string MarkMessageImportedSuccessfullyFormat = "";

		public MailStorageFormat MailStorageFormat = MailStorageFormat.MailStorageFormatUndefined;

		//
		// Added to the 5.2 mail fetcher. Note that the Tag is not directly
		// part of the mail source object, but it should have been. The tag is
		// obtained from other source. It is filled only on the step instance.
		//
		// This is ugly, because the MailSource component will not inherently
		// validate the configurations using this against the tag. However, then
		// this whole object can be passed as an Json for both COM and/or .NET
		// interfaces. On COM interface we will also pass OutputPath separately
		// and it will be ignored mostly.
		//
		// Also the Tag is not getting stored to the same repository as the
		// mail source metadata info.
		//
		// Tag format is like this "MailSourceId\x00OutputPath". Note the \x00 char
		// between the strings.
		//
		public string Tag = "";

		//
		// Oauth2 data may be needed for authentication, in which case code should check 
		// explicitly that AuthenticationType is AuthenticationTypeOauth2. Note that this
		// structure is always valid, i.e. it is always filled with defaults if cc.
		//
		// This replaces the MailSourceTaskProcessorConf structure used earlier 
		// in the com interface.
		//
		public MailSourceAuthType AuthenticationType = MailSourceAuthType.Unknown;
		/// <summary>
		/// Always created, so Oauth2 is not null even when basic sign-in is used, unless JSON sets
		/// it to null.
		/// </summary>
		public MailSourceOauth2 Oauth2 = new MailSourceOauth2();



		public int Dummy;
		// All the fields has to be serialized to json by Init().
	}
#endif

    /// <summary>
    /// ProgId and Guid are the COM identity and must stay stable for registered clients.
    /// </summary>
    [ComVisible(true)]
    [Guid("4951839B-E493-5B59-A92C-00120CB2B07E")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("CyviRelExternalMailSource.MailSourceLib")]
    public class MailSourceLib
    {
		//
		// These are stored in permanent storage and therefore they can't just be changed.
		// Also the Id field is used to couple the configurations stored in permanent storage
		// and the auto configuration objects in application side. This Id field is included
		// in the class below in the form of AutoSourceId.
		//
		public enum MailSourceType
        {
			/// <summary>
			/// Values are kept in permanent storage and matched by AutoSourceId, so existing
			/// numbers must never be reused or changed.
			/// </summary>
			Unknown = 0,
			Pop3 = 1,
			Imap4 = 2,
			Exchange = 3,
			ExchangeOnlinePlugin = 4,
			Imap4Plugin = 5,
			GoogleGmailPlugin = 6,
			MicrosoftOutlookOnlinePlugin = 7
        }
    }

	/// <summary>
	/// Describes the configuration purposed to be edited / configured by user in vault client.
	/// 
	/// This is C#/.net specific structure containing only the things actually 
	/// useful when configuring mail source.
	/// 
	/// When used with the IExternalMailSourceJson-interface, the raw MailSource should be encoded to JSON.
	/// </summary>
	public class MailSourceAuto
	{
		//
		// Generic mail source settings
		//

		//
		// Easy handle for the category level configuration. This reflects the parent mail source type
		// id in configurations.
		//
		public MailSourceLib.MailSourceType MailSourceType = MailSourceLib.MailSourceType.Unknown;

		//
		// This is the desired mail source id. This is set in the json configuration files for example. 
		// This will be read in configuration object from json-files etc, but should just get stored as
		// is and added to the several places when compiling actual class mail source configurations.
		//
		public int AutoSourceId = 0;

		//
		// Actual MailSource configuration stored inside the mail source (component). Not directly configurable
		// in json, because Oauth2 (Secret) should be stored encrypted in the vault, not in plain text in configuration
		// file.
		//
		public MailSource MailSource = new MailSource();

		//
		// The UI can set this field if the protocol selected by the user is not appropriate in some way. This may be
		// a severe error situation, but can be ignored button. The mail source class can set this field if the target
		// mail source is behaving in any non-desired way. This may be used e.g. to indicate that the mail server is
		// IMAP-v2 only and doesn't support the thread references.
		//
		// This is in no way intended to be used as way to indicate which mechanism was used to explicitly
		// get direct mail binary data instead of using just system services (e.g. pop3/imap-calls to pull the mails to the local machine.)
		//
		public string Quirks = "";

		/// <summary>
		/// The used field is used to show that the configuration would like to configure mail source e.g. by inserting the actual passwords and tokens to the 
		/// MailSource-object instead of reading them from the vault storage. If this flag is true all the elements in MailSource will be used and not read from the
		/// mail source components vault storage.
		/// </summary>
		public bool ModificationsMade = false;

		/// <summary>
		/// Configuration has stored password
		/// </summary>
		public bool Password_Stored = false;

		/// <summary>
		/// Configuration has stored Oauth2 secret
		/// </summary>
		public bool Oauth2_Secret_Stored = false;

	}
}
