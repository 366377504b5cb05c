/*
 * Holds the connector's editable settings as a data contract whose attributes drive a settings
 * editor, and turns those settings plus a user's authentication data into Windows logon
 * credentials. ValidateAndResolve is the entry point. It first checks the backup-file settings,
 * then validates the passed location settings, and then resolves credentials through the private
 * GetUserCredentials chain. That chain accepts only the provider named by
 * AuthenticationProviderName, works out the domain, and calls Win32.LogonUser, wrapping the token
 * in a SafeLoginHandle. GetDefaultConfiguration separately returns the default settings JSON,
 * decoded from an embedded resource.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

using SolviVio.Configuration;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration
{
	/// <summary>
	/// Root node of the configuration space.
	/// </summary>
	[DataContract]
	[JsonConfEditor()]
	public class ConfigurationRoot
	{
		/// <summary>
		/// The property has no initializer, so its value before deserialization is the enum's
		/// default value; DefaultValue only tells the editor what to offer.
		/// </summary>
		[DataMember(Name = "locationMode", IsRequired = false)]
		[JsonConfEditor(
			Label="Location Mode",
			HelpText="Specifies whether the connector provides access to more than one location.\n\nImportant: You can't change this value after saving. To have a different location mode, you need to create a new connection.",
			IsRequired = false,
			DefaultValue = LocationMode.Single
		)]
		public LocationMode LocationMode { get; set; }

		/// <summary>
		/// The HideWhen expression hides this single path when the sibling locationMode is
		/// 'Multiple'; the Locations list below uses the same expression as ShowWhen, so the editor
		/// shows exactly one of the two.
		/// </summary>
		[DataMember(Name = "location", IsRequired = false)]
		[JsonConfEditor(
			Label="Location",
			HelpText="The network location of the folder that is to be accessed via this connection (for example, \\\\computer\\folder)",
			IsRequired = false,
			HideWhen = ".parent._children{.key == 'locationMode' && .value == 'Multiple' }"
		)]
		public string ConfigurationSingleLocation { get; set; }

		/// <summary>
		/// Data contract serialization writes members without an Order first, then those with Order
		/// 1, then Order 2, so this and everyoneOverride come after the unordered members.
		/// </summary>
		[DataMember(Name = "authenticatedUsersOverride", Order = 1, IsRequired = false)]
		[MFUserGroupAttribute(AllowEmpty = true)]
		[JsonConfEditor(
			Label="Replacement Group for \"Authenticated Users\" user group",
			HelpText="This option defines an M-Files user group to represent the \"Authenticated Users\" group in the permission settings of the external repository object. Specifying a user group for this option may reveal information on objects in the external repository to users who do not have access to the repository.",
			IsRequired = false
		)]
		[SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public MFIdentifier AuthenticatedUsersOverride
		{
			// The setter is protected internal, so outside code can read the override but cannot
			// assign it; deserialization sets it through the data member.
			get; protected internal set;
		}

		[DataMember(Name = "everyoneOverride", Order = 1, IsRequired = false)]
		[MFUserGroupAttribute(AllowEmpty = true)]
		[JsonConfEditor(
			Label="Replacement Group for \"Everyone\" user group",
			HelpText="This option defines an M-Files user group to represent the \"Everyone\" group in the permission settings of the external repository object. Specifying a user group for this option may reveal information on objects in the external repository to users who do not have access to the repository.",
			IsRequired = false
		)]
		[SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
		public MFIdentifier EveryoneOverride
		{
			get; protected internal set;
		}

		/// <summary>
		/// Order 2 places this member after both override groups when serialized.
		/// </summary>
		[DataMember(Name = "folderAccessReadRights", Order = 2)]
		[JsonConfEditor(
			Label="Folder Read Access Mapping",
			HelpText="Specifies which folder rights in the external repository are mapped to the M-Files \"Read\" access right.\n\"Read\": Folders need to have full read permissions (including read attributes and permissions) to be mapped to read access on the M-Files side.\n\"List folder / read data\": Folders need only the list folder rights to have read access on the M-Files side. Note: When this option is enabled, M-Files users that do not have access to the attributes of a specific folder are allowed to see the M-Files metadata associated with the folder.",
			IsRequired = false,
			DefaultValue = FolderReadAccessRule.Read
		)]
		public FolderReadAccessRule FolderReadAccessRule { get; set; }

		/// <summary>
		/// Only the flag is stored here; the controller it refers to is the separate
		/// DomainController setting.
		/// </summary>
		[DataMember(Name = "searchFromSpecificDomainController", IsRequired = false)]
		[JsonConfEditor(
			Label="Use Specific Domain Controller for User Group Memberships",
			HelpText="If this is set to \"Yes\", the connector is forced to contact only the specified domain controller when getting group memberships of a user.\n\nThis option should be enabled if the domain configuration is set so that not all domain controllers of the site under the forest are available for the connector.",
			DefaultValue = false,
			IsRequired = false
		)]
		public bool SearchFromSpecificDomainController { get; set; }

		/// <summary>
		/// Hidden = true keeps this flag out of the editor, so it can only be set through the
		/// stored configuration itself.
		/// </summary>
		[DataMember(Name = "includeDiagnosticDataInErrors", IsRequired = false)]
		[JsonConfEditor(
			Label="Include Sensitive Diagnostic Data in Error Messages",
			HelpText="If this is set to \"Yes\", the error messages include more detailed error information that may contain sensitive details such as file names. To ensure information security, sensitive diagnostic data should be enabled only temporarily.",
			DefaultValue = false,
			IsRequired = false,
			Hidden = true
		)]
		public bool IncludeDiagnosticDataInErrors { get; set; }

		/// <summary>
		/// This flag is hidden from the editor like the one above and has no meaningful help text.
		/// </summary>
		[DataMember(Name = "optimizeForHighLatency", IsRequired = false)]
		[JsonConfEditor(
			Label="Optimize for High Latency to Location",
			HelpText=".",
			DefaultValue = false,
			IsRequired = false,
			Hidden = true
		)]
		public bool OptimizeForHighLatency { get; set; }


		/// <summary>
		/// Validate the configuration. Resolve credentials if needed.
		/// </summary>
		/// <param name="authData">Authentication data.</param>
		/// <param name="locationSettings">Configured location settings.</param>
		/// <returns>Resolved credentials.</returns>
		/// <exception cref="CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException">BackupFilePrefix cannot be empty if data integrity mechanism uses backups.</exception>
		/// <exception cref="CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException">The location cannot be accessed.</exception>
		public Credentials ValidateAndResolve(CyviRel.Extensibility.Authentication.AuthenticationData authData, LocationSettings locationSettings)
        {
			// This check runs before any location validation or logon, so a backup mode with an
			// empty or null prefix fails fast without touching the network or the user's password.
			if (DataIntegrityProtection.ProtectionMode == DataIntegrityProtectionMode.UseBackupFile &&
				 string.IsNullOrEmpty(DataIntegrityProtection.BackupFilePrefix))
			{
				throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException(
						default(CyviRel.Extensibility.ExternalRepositories.ErrorType),
						"\"BackupFilePrefix\" cannot be empty if data integrity mechanism uses backups.");
			}

			// Validation runs before credentials are resolved; if it throws, no logon token is
			// created.
			locationSettings.Validate();

			// LogonMode comes from the per-call location settings, not from this object, so one
			// configuration can be resolved with different logon modes.
			var credentials = this.GetUserCredentials(authData, locationSettings.LogonMode);

			// A null result here means authData itself was null. Failed logons throw inside
			// GetUserCredentials instead, so callers always get either a usable token or an
			// exception.
			if (credentials == null)
			{
				throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException(
								default(CyviRel.Extensibility.ExternalRepositories.ErrorType),
								"The location cannot be accessed.");
			}
			return credentials;
        }

		/// <summary>
		/// Get credentials of the user.
		/// </summary>
		/// <param name="authData">Authentication data.</param>
		/// <param name="logonMode">Logon mode.</param>
		/// <returns>User credentials.</returns>
		private Credentials GetUserCredentials(CyviRel.Extensibility.Authentication.AuthenticationData authData, LogonMode logonMode)
		{
			// With no authentication data there is nothing to log on with, so the method falls
			// through to return null and leaves the error to ValidateAndResolve.
			if (authData != null)
			{
				var ret = this.GetUserCredentialsForUser(authData, logonMode);
				// A failed LogonUser call surfaces here as null. A token that is zero (IsInvalid)
				// or already released (IsClosed) is treated as the same authentication failure.
				if (ret == null || ret.UserToken.IsInvalid || ret.UserToken.IsClosed)
				{
					throw new CyviRel.Extensibility.ExternalRepositories.Exceptions.AuthenticationFailedException(CyviRel.ExternalConnectors.NetworkFolderConnector.ErrorStrings.AuthenticationError);
				}
				else
				{
					return ret;
				}
			}

			// Reached only when authData is null.
			return null;
		}

		/// <summary>
		/// Get user token for the authentication method.
		/// </summary>
		/// <param name="authData">Authentication data.</param>
		/// <param name="logonMode">Logon mode.</param>
		/// <returns>Credentials of the user.</returns>
		private Credentials GetUserCredentialsForUser(CyviRel.Extensibility.Authentication.AuthenticationData authData, LogonMode logonMode)
		{
			// The provider names are compared with ordinary string equality, which is
			// case-sensitive. For example, "basicFileShareAuthentication" would be rejected with a
			// NotImplementedException whose message contains the received name.
			if (authData.AuthenticationProvider != AuthenticationProviderName)
			{
				throw new NotImplementedException(
					string.Format(
						CyviRel.ExternalConnectors.NetworkFolderConnector.ErrorStrings.NotSupportedAuthenticationMethod, authData.AuthenticationProvider));
			}

			// Both keys are read unconditionally, so the authentication data must carry "username"
			// and "password" entries.
			string username = authData.Data["username"];
			string password = authData.Data["password"];

			// The domain is resolved in this order: an explicit prefix in the username, then
			// DefaultDomain, then the domain of the account running this process.
			string domain = DefaultDomain;
			if (string.IsNullOrEmpty(domain))
			{
				domain = Environment.UserDomainName;
			}

			// The username is split only at the first backslash. "CORP\alice" gives domain "CORP"
			// and user "alice", while "A\B\C" gives domain "A" and user "B\C". Without a
			// backslash, "alice" keeps DefaultDomain, or the process's domain if DefaultDomain is
			// null or empty.
			if (username.Contains("\\"))
			{
				var parts = username.Split(new char[] { '\\' }, 2);
				domain = parts[0];
				username = parts[1];
			}

			// This calls the string overload, which performs the actual Windows logon.
			return this.GetUserCredentialsForUser(username, domain, password, logonMode);
		}

		/// <summary>
		/// Authenticate the user and retrieve their token.
		/// </summary>
		/// <param name="username">Username.</param>
		/// <param name="domain">Domain name.</param>
		/// <param name="password">Password.</param>
		/// <param name="logonMode">LogonMode.</param>
		/// <returns>Login information.</returns>
		private Credentials GetUserCredentialsForUser(string username, string domain, string password, LogonMode logonMode)
		{
			// The value is passed to LogonUser as its logon type argument: 0x9 when the mode is
			// NetworkCredentials and 0x2 for every other mode. The provider argument is always 0.
			int logonProvider = logonMode == LogonMode.NetworkCredentials ? 0x9 : 0x2;

			System.IntPtr token = System.IntPtr.Zero;
			// Try to create the login handle.
			if (!Win32.LogonUser(
				  username, domain, password,
				  logonProvider, 0,
				  out token))
			{
				// Failed to create handle, return null to describe failure.
				return null;
			}

			// Try to create credentials object from the handle,
			// guaranteeing that the handle is closed if there are
			// any exceptions. The instance will close the handle
			// if successful.
			try
			{
				// Once SafeLoginHandle owns the raw token, its ReleaseHandle closes it, so the
				// caller must dispose the credentials' UserToken to release the logon.
				return new Credentials()
				{
					UserName = username,
					Password = password,
					UserDomain = domain,
					UserToken = new SafeLoginHandle(token)
				};
			}
			catch
			{
				// The handle is closed only on this failure path, because no SafeLoginHandle
				// exists yet to take ownership. The exception is then rethrown unchanged.
				Win32.CloseHandle(token);
				throw;
			}
		}







		/**************** Vault connection specific options, name Location is somewhat misleading (sic). ***********/

		[DataMember(Name = "locations", IsRequired = false)]
		[JsonConfEditor(
			Label="Locations",
			HelpText="The folders accessed via this connection.\n\nImportant: All the locations in one connection must reside on the same computer.",
			IsRequired = false,
			ChildName = "Location",
			ShowWhen = ".parent._children{.key == 'locationMode' && .value == 'Multiple' }"
		)]
		public List<LocationConfiguration> Locations { get; set; } = new List<LocationConfiguration>();

		/// <summary>
		/// Unlike LocationMode, this property has an initializer matching its editor default, so a
		/// freshly constructed object already holds Automatic.
		/// </summary>
		[DataMember(Name = "locationAccessMode", IsRequired = false)]
		[JsonConfEditor(
			Label="Location Access Mode",
			HelpText="Specifies how the target folder is accessed. This has an effect on how users are authenticated and user credentials are gotten.\n\nLog in Locally: The connector logs in locally with the specified user account and uses it for file operations.\nNetwork Credentials: The connector operates with the local system account, but accesses the resources over the network with the specified user credentials. This improves performance and lets the connector use a user account that is not available in the system where the connector runs.\nAutomatic: The connector detects the location access mode from the location path.",
			DefaultValue = LocationAccessMode.Automatic,
			IsRequired = false
		)]
        public LocationAccessMode LocationAccessMode { get; set; } = LocationAccessMode.Automatic;

		/// <summary>
		/// The initializer keeps a new instance in HiddenFile mode, matching the editor default, so
		/// the property name DeleteBehaviorMode and the data member name deleteBehavior differ only
		/// in the stored key.
		/// </summary>
		[DataMember(Name = "deleteBehavior", IsRequired = false)]
		[JsonConfEditor(
			Label="Delete Behavior",
			HelpText="This option defines what happens to a file in the network folder when the associated object is deleted in the vault.\nNone: The original file is not deleted and remains in the network folder.\nHide File: The original file is marked as hidden in the network folder and the associated object can still be undeleted in the vault.\nDestructive: The original file is permanently deleted from the network folder when the associated object is deleted in the vault.",
			DefaultValue = DeleteBehavior.HiddenFile
		)]
		public DeleteBehavior DeleteBehaviorMode { get; set; } = DeleteBehavior.HiddenFile;


		/// <summary>
		/// The initializer gives a freshly constructed object a non-null instance, which
		/// ValidateAndResolve dereferences for ProtectionMode and BackupFilePrefix.
		/// </summary>
		[DataMember(Name = "dataIntegrityProtection", IsRequired = false)]
		[JsonConfEditor(Label = "Data Integrity Protection")]
		public DataIntegrityProtection DataIntegrityProtection { get; set; } = new DataIntegrityProtection();
	
		/// <summary>
		/// Both the initializer and DefaultValue are true, so a new object and the editor agree on
		/// the default.
		/// </summary>
		[DataMember(Name = "encodeFileNames", Order = 2)]
		[JsonConfEditor(
			Label="Convert Invalid Filename Characters",
			HelpText="If this is set to \"Yes\", characters that are invalid for a filename are automatically converted into valid ones in the external repository but displayed in M-Files as the user has specified. This way, the name of the object in M-Files can contain characters that cannot be used in a filename in the external repository.\n\nIf this is set to \"No\", an error message is displayed if the user attempts to rename an object using characters that are invalid for a filename in the external repository.",
			IsRequired = false,
			DefaultValue = true
		)]
		public bool EncodeFileNames { get; set; } = true;

		/// <summary>
		/// An empty string, the initial value, makes the logon path fall back to
		/// Environment.UserDomainName. It is consulted only for usernames without a backslash.
		/// </summary>
		[DataMember(Name = "defaultDomain", IsRequired = false)]
		[JsonConfEditor(
			Label="Default Domain",
			HelpText = "Specifies the effective domain name when a user logs in with a plain username that does not contain an explicit domain.\n\nIf this setting is left empty, the domain of the M-Files Server computer is used by default.",
			IsRequired = false)]
		public string DefaultDomain { get; set; } = "";
		
		/// <summary>
		/// This starts as an empty string; the shown code only stores it.
		/// </summary>
		[DataMember(Name = "domainController", IsRequired = false)]
		[JsonConfEditor(
			Label="Domain Controller",
			HelpText = "Specifies the domain controller to contact when fetching user and user group details.\n\nIf this setting is left empty, the domain controller of the M-Files server computer, as per Windows settings, is used by default.\n\nThis option is used in the situation where the network folder and the user accounts used for accessing the folder belong to a different domain than the domain of the M-Files server computer.",
			IsRequired = false)]
		public string DomainController { get; set; } = "";


        /// <summary>
        /// The empty initial value matches the editor default; the help text describes what an
        /// empty value means.
        /// </summary>
        [DataMember(Name = "locationForTemporaryFiles", IsRequired = false)]
		[JsonConfEditor(
			Label="Location for Temporary Files",
			HelpText="Specifies the location where the temporary files are stored. If the temporary file location is not specified here, the temporary location of the document vault file data will be used.\n\nNote: The temporary file location must be outside of the actual shared network location, so that the files in the temporary location are not shown in M-Files through the connected folder structure. The external repository users need to have write access to the temporary file location. ",
			IsRequired = false,
			DefaultValue = ""
		)]
		public string PathForTemporaryFiles { get; set; } = "";

		/// <summary>
		/// Get the default configuration as a string containing the JSON.
		/// </summary>
		/// <returns>Default configuration.</returns>
		internal static string GetDefaultConfiguration()
		{
			// Any failure while reading or decoding the resource is wrapped in a new exception.
			try
			{
				byte[] configAsByteArray = Properties.Resources.network_folder_connector_default_config;
				// The resource is a byte array and is decoded as UTF-8 to produce the JSON text.
				return System.Text.Encoding.UTF8.GetString(configAsByteArray);
			}
			catch (Exception ex)
			{
				// The original exception is folded into the message text through ToString rather
				// than attached as an inner exception, so callers see a plain Exception.
				throw new Exception("M-Files Network Folder Connector: Could not load the default configuration. " + ex.ToString());
			}
		}

		/// <summary>
		/// This is a mutable public static field, and its current value is what
		/// GetUserCredentialsForUser compares against the incoming AuthenticationProvider.
		/// </summary>
		public static string AuthenticationProviderName = "BasicFileShareAuthentication";
	}
}
