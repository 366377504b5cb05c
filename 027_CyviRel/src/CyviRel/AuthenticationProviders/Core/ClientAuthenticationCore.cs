using System;
using System.IO;
using System.ServiceModel;
using System.IdentityModel;
using System.IdentityModel.Tokens;
using System.IdentityModel.Protocols.WSTrust;
using System.ServiceModel.Channels;
using Thinktecture.IdentityModel.WSTrust;
using System.Diagnostics;
using ComponentSpace.SAML2;
using ComponentSpace.SAML2.Configuration;
using ComponentSpace.SAML2.Bindings;
using ComponentSpace.SAML2.Profiles.SSOWeb;
using ComponentSpace.SAML2.Protocols;
using ComponentSpace.SAML2.Bindings.HTTPPost;
using CyviRel.AuthenticationProviders;
using System.ServiceModel.Security;
using System.IO.IsolatedStorage;
using System.Reflection;
using CyviRel.AuthenticationProviders.Common;
using CyviRel.Common;

namespace CyviRel.AuthenticationProviders.Core
{
  /// <summary>
  /// Handles client-side authentication with the configured authentication type.
  /// </summary>
	public class ClientAuthenticationCore : IClientAuthentication
	{
    /// <summary>
    /// The identity provider initiated single logout URL.
    /// </summary>
    public string IdPInitiatedSloUrl { get; set; }

    #region Constants

    // User name and password authentication endpoint.
    private const string USERNAME_ENDPOINT_PROTOCOL_DEFAULT = "https://";
    private const string USERNAME_ENDPOINT_DEFAULT = "/adfs/services/trust/13/usernamemixed";

    // Windows authentication endpoint.
    private const string WINDOWS_ENDPOINT_PROTOCOL_DEFAULT = "https://";
    /// <summary>
    /// Built the same way for Windows mode when ADFSEndpointWindows is absent.
    /// </summary>
    private const string WINDOWS_ENDPOINT_DEFAULT = "/adfs/services/trust/13/windowsmixed";


    /// <summary>
    /// Keys read from the credentials dictionary, only in user-name mode.
    /// </summary>
    private const string CREDDATAKEY_DOMAIN = "Domain";
    private const string CREDDATAKEY_USERNAME = "UserName";
    private const string CREDDATAKEY_PASSWORD = "Password";

    #endregion

    /// <summary>
    /// Standard constructor.
    /// </summary>
    public ClientAuthenticationCore()
        : base()
    {
    }

		#region IClientAuthentication Members

		/// <summary>
		/// Will a valid authentication token require user interaction at any point?
		/// If so, the client can determine when to request the token.	
		/// </summary>
		public bool RequiresInteraction
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Indicates whether the client-side authentication is supported by the plugin.
		/// </summary>
		/// <param name="configuration">The string dictionary containing the configuration settings for the vault.</param>
		/// <returns>True if the client-side authentication is supported, false otherwise.</returns>
		public bool SupportsClientSideAuthentication(IStringDictionary configuration)
	  {
	    return true;
	  }

		/// <summary>
		/// Indicates whether the server-side authentication is supported by the plugin.
		/// </summary>
		/// <param name="configuration">The string dictionary containing the configuration settings for the vault.</param>
		/// <returns>True if the server-side authentication is supported, false otherwise.</returns>
    public bool SupportsServerSideAuthentication(IStringDictionary configuration)
    {
      // Server-side authentication needs a non-empty ExternalEndpoint setting.
      return configuration.Contains("ExternalEndpoint") && !String.IsNullOrEmpty(configuration["ExternalEndpoint"]);
    }

    /// <summary>
    /// Authenticate a user.
    /// </summary>
    /// <param name="credentials">The string dictionary containing the credentials for authentication. The contents depend on the authentication type:
    /// <table border="1" cellpadding="4" cellspacing="0">
    /// <tr><th>Authentication type</th><th>Keys</th></tr>
    /// <tr><td>Username and password</td>
    ///   <td><table>
    ///     <tr><td>Domain</td><td>This is the authentication domain; it is not a Windows domain. You may decide to offer 
    ///         users the option to login with a different domain, in which case you would return the value of:<br />
    ///         <c>credentials.GetValue("Domain", configuration.GetValue("DefaultDomain"))</c>. If your authentication method doesn't use the 
    ///         concept of a domain, set <c>credentials.GetValue("Domain")</c> to an empty <c>string</c> or any other value desirable to you. </td></tr>
    ///     <tr><td>UserName</td><td>The required username for authentication.</td></tr>
    ///     <tr><td>Password</td><td>The required password for authentication.</td></tr>
    ///   </table></td>
    /// </tr>
    /// <tr><td>Currently logged in Windows user</td>
    ///   <td>No credentials required</td>
    /// </tr>
    /// <tr><td>Other</td>
    ///   <td>Other</td>
    /// </tr>
    /// </table></param>
    /// <param name="configuration">The string dictionary containing the configuration settings for the vault.
    /// <remarks>The <c>AuthenticationService</c> configuration setting defines the authentication method. See <see cref="CyviRelSamlConfiguration.DetermineAuthenticationService"/> for further details.</remarks>
    /// </param>
    /// <param name="cancelledByUser">Set to true if the user cancelled the login e.g. closed the SAML login dialog without authenticating.</param>
    /// <returns>A string dictionary containing <value>Token</value> and <value>AuthenticationType</value> keys.</returns>
    /// <exception cref="System.ApplicationException">
    /// Thrown if an authentication exception occurred.
    /// </exception>
    /// <exception cref="System.IO.InvalidDataException">
    /// Thrown if the authentication service name has not been specified in configuration settings.
    /// Thrown if the credentials and/or configuration string dictionaries have not been specified.
    /// Thrown if the authentication endpoint has not been correctly configured.
    /// </exception>
    /// <exception cref="System.NotSupportedException">
    /// Thrown if the authentication service is not supported by the authentication provider.
    /// </exception>
    public IStringDictionary Authenticate(IStringDictionary credentials, IStringDictionary configuration, out Boolean cancelledByUser)
    {
      cancelledByUser = false;

      IStringDictionary authenticationToken = new StringDictionary();

      // Parsed before the try block, so a value other than true or false throws FormatException
      // without being logged.
      bool enableLogging = Boolean.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());
	  
      // Every failure is logged, passed to ProcessKnownExceptions and then rethrown with its
      // original stack.
      try
      {
		// Determine authentication service to be used.
		var authenticationService = CyviRelSamlConfiguration.DetermineAuthenticationService(configuration);

        // This can be used to determine whether "Authenticate" should cause the user to be interactively prompted e.g. for a SSO-login form.
        bool allowInteractive = Boolean.Parse(configuration.GetValueOrDefault("AllowInteractive", "true").ToLowerInvariant());

       // SAML authentication.
        if (authenticationService == AuthenticationService.SAML)
        {
          // DetermineAuthenticationService already throws for SAML when this flag is set; this
          // check repeats that rule.
          if (FlaggedFeatures.Server.DisableSAMLAuthentication)
          {
            throw new ApplicationException("SAML2 authentication has been deprecated.");
          }

          if (!allowInteractive)
            throw new ApplicationException("The SAML plugin does not support non-interactive authentication.");

          // ParentHWND must be present and parse as a 32-bit integer, or int.Parse throws.
          // cancelledByUser is passed as an out parameter so the dialog can report a closed login.
          string identifierToken = CyviRel.SamlLoginHelper.SamlHelper.AuthenticateUser(new IntPtr(int.Parse(configuration.GetValue("ParentHWND"))),configuration, out cancelledByUser);

          // A null or empty token, for example after cancellation, returns an empty dictionary
          // instead of throwing.
          if(!string.IsNullOrEmpty(identifierToken))
          {
            authenticationToken.Add("Token", identifierToken);
            authenticationToken.Add("AuthenticationType", ""); // Empty string, as Windows Authentication token is replaced by SAML token.
          }
        }
        
        // AD FS authentication.
		else if (authenticationService == AuthenticationService.ADFS)
		{
			// In a method of its own, so the SAML path runs where the WCF WS-Trust client is absent (Mono).
			AuthenticateWithADFS(credentials, configuration, allowInteractive, authenticationToken);
          }
          else
          {
            // Not supported yet.
            throw new NotSupportedException();
          }
      }
      catch (Exception e)
      {
        Helper.WriteToApplicationLog("Authentication failed:\n\n" + e, EventLogEntryType.Warning, enableLogging);
        Helper.ProcessKnownExceptions(e);
        throw;
      }

      // For SAML this can be empty when no token came back.
      return authenticationToken;
    }

    /// <summary>
    /// Gets a token from AD FS with a WS-Trust 1.3 Issue request and adds it to authenticationToken.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void AuthenticateWithADFS(IStringDictionary credentials, IStringDictionary configuration, bool allowInteractive, IStringDictionary authenticationToken)
    {
			WSTrustChannelFactory factory = null;
			WSTrustChannel channel = null;

			try
			{
				if ((credentials == null) || (configuration == null))
				{
					throw new InvalidDataException();
				}

				// Get other parts of configuration.
				var realm = configuration.GetValueOrDefault("RPID", "http://m-files.com/MFServer");

				string usernameEndpoint = "";
				// An explicit endpoint setting wins over one built from ADFSServer; with neither,
				// the endpoint stays empty and is rejected below.
				if (configuration.Contains("ADFSEndpointUserName"))
					usernameEndpoint = configuration.GetValue("ADFSEndpointUserName");
				else if (configuration.Contains("ADFSServer"))
					usernameEndpoint = USERNAME_ENDPOINT_PROTOCOL_DEFAULT + configuration.GetValue("ADFSServer") + USERNAME_ENDPOINT_DEFAULT;

				string windowsEndpoint = "";
				if (configuration.Contains("ADFSEndpointWindows"))
					windowsEndpoint = configuration.GetValue("ADFSEndpointWindows");
				else if (configuration.Contains("ADFSServer"))
					windowsEndpoint = WINDOWS_ENDPOINT_PROTOCOL_DEFAULT + configuration.GetValue("ADFSServer") + WINDOWS_ENDPOINT_DEFAULT;

				// True when CurrentWindowsUser is false or missing: then the user-name endpoint
				// and the credentials dictionary are used. Otherwise the Windows endpoint is used
				// with the process's own Windows identity.
				bool useUserNameCredentials = !Boolean.Parse(configuration.GetValueOrDefault("CurrentWindowsUser", "false").ToLowerInvariant());
				string endpoint = "";
				ADFSEndpointMode adfsEndpointMode = ADFSEndpointMode.Windows;
				if (useUserNameCredentials)
					adfsEndpointMode = ADFSEndpointMode.UserName;

				switch (adfsEndpointMode)
				{
					case ADFSEndpointMode.Windows:
						endpoint = windowsEndpoint;
						break;
					case ADFSEndpointMode.UserName:
						endpoint = usernameEndpoint;
						break;
				}

				// Only the endpoint of the selected mode has to be configured.
				if (endpoint.Length == 0)
				{
					throw new InvalidDataException("The AD FS endpoint has not been configured. Check the \"ADFSServer\" configuration setting.");
				}

				// Get credentials.
				string domain = "";
				string username = "";
				string password = "";

				if (useUserNameCredentials)
				{
					domain = credentials.GetValue(CREDDATAKEY_DOMAIN);
					username = credentials.GetValue(CREDDATAKEY_USERNAME);
					password = credentials.GetValue(CREDDATAKEY_PASSWORD);
				}

				// Filter for electronic signature case: 
				// If the AuthenticationPurpose is "ElectronicSignature",
				// UserInteractive must be turned off. Otherwise the user gets a popup window for authentication,
				// which is not desired for electronic signatures.
				bool isESign = configuration.GetValueOrDefault("AuthenticationPurpose", "").Equals("ElectronicSignature");

				// Create RST channel factory.
				var securityMode = SecurityMode.TransportWithMessageCredential;
				Binding binding;
				if (adfsEndpointMode == ADFSEndpointMode.Windows)
					binding = new WindowsWSTrustBinding(securityMode);
				else
					binding = new UserNameWSTrustBinding(securityMode);

				var address = new EndpointAddress(endpoint);
				factory = new WSTrustChannelFactory(binding, address);
				factory.TrustVersion = TrustVersion.WSTrust13;

				// Prompting is allowed by default and turned off for electronic signatures or when
				// AllowInteractive is false.
				factory.Credentials.SupportInteractive = true;
				if (isESign)
					factory.Credentials.SupportInteractive = false;
				// Filter for non-interactive case.
				if (!allowInteractive)
					factory.Credentials.SupportInteractive = false;
				if (useUserNameCredentials)
				{
					// With Domain "corp" and UserName "user" this sends "user@corp"; an empty
					// domain sends the bare user name.
					factory.Credentials.UserName.UserName = (domain.Length > 0) ? username + "@" + domain : username;
					factory.Credentials.UserName.Password = password;

					// The same values also go into the Windows credential; UserNameWSTrustBinding
					// uses the user-name credential above.
					factory.Credentials.Windows.ClientCredential.Domain = domain;
					factory.Credentials.Windows.ClientCredential.UserName = username;
					factory.Credentials.Windows.ClientCredential.Password = password;
				}

				// Create RST.
				var rst = new RequestSecurityToken
				{
					RequestType = "http://schemas.microsoft.com/idfx/requesttype/issue",
					KeyType = "http://schemas.microsoft.com/idfx/keytype/bearer",
					AppliesTo = new EndpointReference(realm)
				};

				// Open WSTrust channel and issue the token.
				channel = (WSTrustChannel)factory.CreateChannel();
				RequestSecurityTokenResponse rstr = null;
				// The cast gives null if the issued token is not a GenericXmlSecurityToken, and
				// then an empty Token is returned.
				var securityToken = channel.Issue(rst, out rstr) as GenericXmlSecurityToken;
				((ICommunicationObject)channel).Close();
				// Cleared after a successful close so the finally block does not abort a closed
				// channel.
				channel = null;
				factory.Close();
				// Cleared for the same reason as the channel.
				factory = null;


				// Get token XML, add it to the output value.
				string securityTokenXml = "";
				if (securityToken != null)
					securityTokenXml = securityToken.TokenXml.OuterXml;
				authenticationToken.Add("Token", securityTokenXml);

            }
			finally {
              // Cleanup in case of exception.
              if (channel != null) ((ICommunicationObject)channel).Abort();
              // Abort instead of Close, because Close can throw on a faulted object; only reached
              // when an exception struck before the close above.
              if (factory != null) factory.Abort();
            }
    }

	/// <summary>
	/// Gets and stores the Azure administrator consent. 
	/// </summary>
	/// <param name="credentials">The string dictionary containing the credentials.</param>
	/// <param name="configuration">The string dictionary containing the configuration.</param>
	/// <param name="cancelledByUser">Has the user cancelled the operation?</param>
	/// <exception cref="System.NotSupportedException">The operation is not supported.</exception>
	public void GetAdminConsent(IStringDictionary credentials, IStringDictionary configuration, out Boolean cancelledByUser)
	{
		throw new NotSupportedException("Administrator consent is not supported.");
	}

	/// <summary>
	/// Returns false for non-SAML services, a missing IdPInitiatedSloUrl or one without an http or
	/// https scheme; throws when SAML is disabled. Stores the URL in IdPInitiatedSloUrl as a side
	/// effect.
	/// </summary>
	public bool SupportsLogout(IStringDictionary configuration)
    {
      bool enableLogging = Boolean.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());
      if (CyviRelSamlConfiguration.DetermineAuthenticationService(configuration) != AuthenticationService.SAML)
      {
        Helper.WriteToApplicationLog("Logout is not supported for this authentication type.", EventLogEntryType.Information, enableLogging);
        return false;
      }

      if (FlaggedFeatures.Server.DisableSAMLAuthentication)
      {
        throw new ApplicationException("SAML2 authentication has been deprecated.");
      }
      IdPInitiatedSloUrl = configuration.GetValueOrDefault("IdPInitiatedSloUrl", "");
      if (IdPInitiatedSloUrl == "")
      {
        Helper.WriteToApplicationLog("Logout omitted - configuration IdPInitiatedSloUrl is missing.", EventLogEntryType.Information, enableLogging);
        return false;
      }

      if (!IdPInitiatedSloUrl.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) && !IdPInitiatedSloUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
      {
        Helper.WriteToApplicationLog("Logout omitted - configuration IdPInitiatedSloUrl='" + IdPInitiatedSloUrl + "' is not valid.", EventLogEntryType.Error, enableLogging);
        return false;
      }
      

      return true;
    }
    public void LogOut(IStringDictionary configuration, string idToken)
    {
      // The URL is checked by SupportsLogout before it is read again below.
      if (!SupportsLogout(configuration))
      {
        return;
      }
      bool enableLogging = Boolean.Parse(configuration.GetValueOrDefault("EnableLogging", "false").ToLowerInvariant());
      string idpInitiatedSloUrl = configuration.GetValueOrDefault("IdPInitiatedSloUrl", "");
      CyviRel.AuthenticationProviders.Common.Helper.LogOutUser(enableLogging, idpInitiatedSloUrl);
    }

		/// <summary>
		/// Resolves an assembly from a DLL named after its simple name in this plugin's directory.
		/// The version in the request is not compared, so any file with that name is loaded.
		/// </summary>
		static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			// Fetch current directory where the Plugin resides from.
			string currentAssemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			// Process the DLL filename from the "Name" of the event.
			// e.g. System.ValueTuple, Version=4.0.3.0, ...
			// or   System.Runtime.CompilerServices.Unsafe, Version=4.0.4.1, ...
			string name = args.Name.Substring(0, args.Name.IndexOf(','));

			// Compile filepath to the expected DLL.
			string requestedAssemblyNameDll = Path.Combine(currentAssemblyDirectory, name + ".dll");

			// If the DLL exists, load it.
			if (File.Exists(requestedAssemblyNameDll))
			{
				return Assembly.LoadFrom(requestedAssemblyNameDll);
			}
			else if (Assembly.GetExecutingAssembly().FullName == args.Name)
			{
				// Returning null lets the runtime report the load failure.
				return Assembly.GetExecutingAssembly();
			}
			else
			{
				return null;
			}

		}

		#endregion
	}

	/// <summary>
	/// Helper class for M-Files-SAML configuration transitions.
	/// </summary>
	internal class CyviRelSamlConfiguration
	{
		/// <summary>
		/// Matches "SAML" or "ADFS" ignoring case. A missing or empty name throws
		/// InvalidDataException, any other name ApplicationException, and SAML throws when it is
		/// disabled.
		/// </summary>
		public static AuthenticationService DetermineAuthenticationService(IStringDictionary configuration)
		{
			AuthenticationService returnValue;
			var serviceName = configuration.GetValueOrDefault("AuthenticationService", null);
			if (String.IsNullOrEmpty(serviceName))
			{
				throw new InvalidDataException("The authentication service name has not been configured. Check the \"AuthenticationService\" configuration setting.");
			}
			else if (serviceName.Equals("SAML", StringComparison.InvariantCultureIgnoreCase))
			{
				
				returnValue = AuthenticationService.SAML;

				if (FlaggedFeatures.Server.DisableSAMLAuthentication)
				{
					throw new ApplicationException("SAML2 authentication has been deprecated.");
				}

			}
			else if (serviceName.Equals("ADFS", StringComparison.InvariantCultureIgnoreCase))
			{
				returnValue = AuthenticationService.ADFS;

			}
			else
			{
				throw new ApplicationException(String.Format("The authentication service \"{0}\" is not supported.", serviceName));
			}
			return returnValue;
		}

		/// <summary>
		/// Create SAML configuration for M-Files.
		/// </summary>
		public static SAMLConfiguration CreateSAMLConfiguration(IStringDictionary configuration, bool esign)
		{
			var samlConfiguration = new SAMLConfiguration();
			var serviceProviderConfig = new LocalServiceProviderConfiguration();

			serviceProviderConfig.Name = configuration.GetValue("ServiceProviderEntityID");
			if (esign)
            {
				serviceProviderConfig.Name = configuration.GetValueOrDefault("ServiceProviderEntityIDForElectronicSignature", serviceProviderConfig.Name);
			}
			serviceProviderConfig.LocalCertificateThumbprint = configuration.GetValueOrDefault("ServiceProviderCertificateThumbprint", null);


			samlConfiguration.LocalServiceProviderConfiguration = serviceProviderConfig;

			var identityProviderConfig = new PartnerIdentityProviderConfiguration();
			identityProviderConfig.Name = configuration.GetValue("IdentityProviderEntityID");
			// Defaults: requests unsigned, assertions must be signed, not encrypted. bool.Parse
			// throws FormatException on values other than true or false.
			identityProviderConfig.SignAuthnRequest = bool.Parse(configuration.GetValueOrDefault("SignAuthnRequest", "false").ToLowerInvariant());
			identityProviderConfig.WantAssertionSigned = bool.Parse(configuration.GetValueOrDefault("WantAssertionSigned", "true").ToLowerInvariant());
			identityProviderConfig.WantAssertionEncrypted = bool.Parse(configuration.GetValueOrDefault("WantAssertionEncrypted", "false").ToLowerInvariant());
			identityProviderConfig.SingleSignOnServiceUrl =  configuration.GetValueOrDefault("SingleSignOnServiceUrl", null);
			// The current library value is the default, so a missing key leaves it unchanged.
			identityProviderConfig.SignatureMethod = configuration.GetValueOrDefault("SignatureMethod", identityProviderConfig.SignatureMethod);
			identityProviderConfig.DigestMethod = configuration.GetValueOrDefault("DigestMethod", identityProviderConfig.DigestMethod);
			// Both bindings default to HTTP-POST.
			identityProviderConfig.SingleSignOnServiceBinding = configuration.GetValueOrDefault("SingleSignOnServiceBinding", SAMLIdentifiers.BindingURIs.HTTPPost);
			identityProviderConfig.SingleLogoutServiceBinding = configuration.GetValueOrDefault("SingleLogoutServiceBinding",SAMLIdentifiers.BindingURIs.HTTPPost);
			identityProviderConfig.NameIDFormat = configuration.GetValueOrDefault("NameIDFormat", identityProviderConfig.NameIDFormat);

			var logoutURL = configuration.GetValueOrDefault("SingleLogoutServiceUrl", null);
			// Falls back to IdPInitiatedSloUrl only when GetValueOrDefault yields null.
			if (logoutURL != null)
			{
				identityProviderConfig.SingleLogoutServiceUrl = logoutURL;
			}
			else
			{
				identityProviderConfig.SingleLogoutServiceUrl = configuration.GetValueOrDefault("IdPInitiatedSloUrl", null);
			}

			samlConfiguration.AddPartnerIdentityProvider(identityProviderConfig);

			return samlConfiguration;
		}
	}
}
