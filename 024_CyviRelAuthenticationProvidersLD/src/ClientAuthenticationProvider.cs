/*
 * Checks a user's password by binding to an LDAP server, behind the client and server
 * authentication interfaces. The client side does no work: it needs no interaction, returns an
 * empty result and offers no logout. On the server side, Validate runs the whole flow.
 * ReadConfiguration fills instance fields from the configuration dictionary, ReadCredential turns
 * the user name and password into one NetworkCredential per DN pattern, and ConnectLDAP binds with
 * each credential in turn until one succeeds. These steps pass data through shared fields, and the
 * TLS callbacks read the certificate settings stored earlier, so the call order in Validate
 * matters.
 */
using System;
using CyviRel.AuthenticationProviders;
using System.Net;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Specialized;
using CyviRel.AuthenticationProviders.Common;
using System.Security.Cryptography.X509Certificates;
using System.DirectoryServices.Protocols;
using System.Security;
using System.Text;

namespace CyviRel.AuthenticationProviders.LDAP
{
    /// <summary>
    /// Client half of the provider; every member returns a fixed answer and none reads the
    /// configuration except SupportsServerSideAuthentication.
    /// </summary>
    public class ClientAuthenticationCore : IClientAuthentication
    {
        #region IClientAuthentication Members

        public ClientAuthenticationCore()
        {
        }

        public bool RequiresInteraction
        {
            get { return false; }
        }

        public bool SupportsClientSideAuthentication(IStringDictionary configuration)
        {
            return true;
        }

        public bool SupportsServerSideAuthentication(IStringDictionary configuration)
        {
            // Server-side checking is offered only when the configuration has an ExternalEndpoint
            // entry that is neither null nor empty.
            return (configuration.Contains("ExternalEndpoint") && !string.IsNullOrEmpty(configuration["ExternalEndpoint"]));
        }

        public IStringDictionary Authenticate(IStringDictionary credentials, IStringDictionary configuration, out bool cancelledByUser)
        {
            // Nothing is collected on the client, so the credentials pass through unused and the
            // caller gets an empty dictionary with cancelledByUser false.
            StringDictionary result = new StringDictionary();
            cancelledByUser = false;
            return result;
        }

        public void GetAdminConsent(IStringDictionary credentials, IStringDictionary configuration, out bool cancelledByUser)
        {
            throw new NotImplementedException();
        }

        public bool SupportsLogout(IStringDictionary configuration)
        {
            return false;
        }

        public void LogOut(IStringDictionary configuration, string idToken)
        {
           // Log out currently not supported.
        }

        #endregion
    }

    /// <summary>
    /// Server half: checks a user name and password against an LDAP server and returns the matching
    /// account claim.
    /// </summary>
    public class ServerAuthenticationCore : IServerAuthentication
    {
        /// <summary>
        /// Keys looked up in the configuration dictionary; ReadConfiguration treats only the
        /// address and the DN pattern as required, and the rest have defaults.
        /// </summary>
        private const string LDAP_SERVER_ADDRESS = "LDAPServerAddress";
        private const string LDAP_SERVER_PORT = "LDAPServerPort";
        private const string LDAP_SERVER_CONNECTION_TIME_OUT = "LDAPServerConnectionTimeOut";
        private const string LDAP_SERVER_PROTOCOL_VERSION = "LDAPServerProtocolVersion";
        private const string LDAP_SERVER_AUTHENTICATION_TYPE = "LDAPServerAuthenticationType";
        private const string USER_DN_PATTERN = "UserDNPattern";
        private const string CONFIGURED_DOMAIN = "Domain";
        private const string CLIENT_CERTIFICATE_PATH = "ClientCertificatePath";
        private const string USE_SECURE_SOCKET_LAYER = "UseSSL";
        private const string VERIFY_SERVER_CERTIFICATE = "VerifyServerCertificate";
        private const string SERVER_CERTIFICATE_REVOCATION_MODE = "ServerCertificateRevocationMode";

        /// <summary>
        /// Placeholder that ReadCredential replaces with the escaped user name in each DN pattern;
        /// ReadConfiguration rejects a pattern that does not contain it.
        /// </summary>
        private const string USER_NAME_REPLACE_TEXT = "<USERNAME>";

        private const string USERNAME = "UserName";
        private const string PASSWORD = "Password";
        private const string DOMAIN = "Domain";

        /// <summary>
        /// LDAP server address.
        /// </summary>
        private string ldapServerAddress;
        /// <summary>
        /// LDAP server port to use.
        /// </summary>
        private int ldapServerPort;
        /// <summary>
        /// Connection time out for LDAP. (In seconds)
        /// </summary>
        private int ldapServerConnectionTimeOut;
        /// <summary>
        /// LDAP protocol version to use.
        /// </summary>
        private int ldapServerProtocalVersion;
        /// <summary>
        /// LDAP authentication type.
        /// </summary>        
        private int ldapServerAuthenticationType;
        /// <summary>
        /// DN pattern to use in authentication with LDAP.
        /// </summary>
        private string userDNPattern;
        /// <summary>
        /// Contains configured domain.
        /// Can be overrdided by set authentication domain.
        /// Used if authentication domain is not set.
        /// </summary>
        private string configuredDomain;

        /// <summary>
        /// Domain to use in authentication process.
        /// If no domain given in authentication data, using provider configuretion domain.
        /// If no domain set in authentication data or the configuration,
        /// authentication proccess tryied without any domain (i.e. local authentication).
        /// </summary>
        private string domain;

        /// <summary>
        /// Credentials to use with LDAP.
        /// </summary>
        private List<NetworkCredential> credentials;

        /// <summary>
        /// Claim to use for user accounts.
        /// </summary>
        private const string ACCOUNT_CLAIM = "http://schemas.microsoft.com/ws/2008/06/identity/claims/windowsaccountname";

        /// <summary>
        /// Contains used username.
        /// </summary>
        private string username;
        /// <summary>
        /// Certificate and TLS settings; ReadConfiguration writes them and the TLS callbacks read
        /// them while Bind is running.
        /// </summary>
        private string clientCertificatePath;
        private bool useSSL;
        private bool verifyServerCertificate;
        /// <summary>
        /// This initial value is always overwritten by ReadConfiguration before any bind, with the
        /// configured value or its default of 1.
        /// </summary>
        private int serverCertificateRevocationMode = (int)(X509RevocationMode.Online);

        #region IServerAuthentication Members

        public ServerAuthenticationCore()
        {
        }

        /// <summary>
        /// Configuration is read before credentials because ReadCredential needs userDNPattern and
        /// configuredDomain, and ConnectLDAP needs both sets of fields.
        /// </summary>
        public IStringDictionary Validate(IStringDictionary authdata, IStringDictionary configuration)
        {
            IStringDictionary result = new StringDictionary();
            try
            {
                // Read registry values.
                ReadConfiguration(configuration);
                // Read user supplied data.
                ReadCredential(authdata);

                // Create connection
                ConnectLDAP();

                // The claim uses the raw, unescaped user name, so domain "CORP" and user "alice"
                // give "CORP\alice", and with no domain it is just "alice".
                result[ACCOUNT_CLAIM] = (domain != null ? domain + "\\" + username : username);
            }
            catch (Exception e)
            {
                // Write error message to application log.
                string logMessage = "Validating the authentication data failed:\n\n" + e;
                // Any failure, whether from missing settings, bad number formats or a rejected
                // bind, is logged as a warning and then rethrown to the caller with its stack
                // trace intact.
                Helper.WriteToApplicationLog(logMessage, EventLogEntryType.Warning, fullLogging: true);
                throw;
            }

            return result;
        }

        public void UpdateConfigurationFromMetadata(IStringDictionary configuration, out IStringDictionary commonConfiguration, out IStringDictionary clientConfiguration, out IStringDictionary serverConfiguration)
        {
            commonConfiguration = null;
            clientConfiguration = null;
            serverConfiguration = null;
        }

        #endregion

        /// <summary>
        /// Create connection to server.
        /// </summary>
        /// <remarks>
        /// Raises exception if connection fails.
        /// </remarks>
        private void ConnectLDAP()
        {
            // A connection-oriented (non-UDP) identifier for the configured host and port; no
            // network traffic happens until Bind.
            LdapConnection connection = new LdapConnection(new LdapDirectoryIdentifier(this.ldapServerAddress, this.ldapServerPort, true, false));
            // The timeout is a whole number of seconds, so the default "30" gives 30 seconds.
            connection.Timeout = new TimeSpan(0, 0, this.ldapServerConnectionTimeOut);
            connection.SessionOptions.ProtocolVersion = this.ldapServerProtocalVersion;
            // Both callbacks are wired up even when SSL is off, because they take effect only
            // during a TLS handshake.
            connection.SessionOptions.VerifyServerCertificate = new VerifyServerCertificateCallback(ServerCallback);
            connection.SessionOptions.QueryClientCertificate = new QueryClientCertificateCallback(ClientCallback);
            connection.SessionOptions.SecureSocketLayer = this.useSSL;
            // The configured integer is cast straight to AuthType, so it must match a member of
            // that enum.
            connection.AuthType = (System.DirectoryServices.Protocols.AuthType)ldapServerAuthenticationType;

            // ReadCredential can leave the list empty when the DN pattern is only semicolons or
            // blanks; that case is caught here rather than by a failed bind.
            if (credentials == null || credentials.Count == 0)
            {
                throw new Exception("Authentication credentials not created.");
            }
            
            // Every username possibility is tested.
            for (int i = 0; i < credentials.Count; i++)
            {
                // The same connection is reused and only its credential changes between attempts.
                connection.Credential = credentials[i];

                try
                {
                    // Bind is the actual password check; a wrong password or an unknown DN throws
                    // here.
                    connection.Bind();
                }
                catch (Exception)
                {
                    // If last credential fails
                    // exception is thrown.
                    if (i == credentials.Count - 1)
                    {
                        // Earlier failures are swallowed so that the next pattern gets a chance,
                        // and only the last pattern's exception reaches Validate.
                        throw;
                    }

                    continue;
                }
                // The first successful bind ends the loop, so later patterns are never tried.
                break;
            }

        }        
 
        /// <summary>
        /// Read configuration from registry.
        /// </summary>
        /// <param name="configuration">Configuration registry.</param>
        /// <remarks>
        /// If registry reading fails, an exception is thrown.
        /// </remarks>
        private void ReadConfiguration(IStringDictionary configuration)
        {
            // Specified check missing of first index is made first.
            // Otherwise goes to Null reference.
            string exceptionMsg = null;

            // The checks run in order and only the first problem found is reported; the null and
            // empty test comes first so the later lookups cannot run on a null dictionary.
            if (configuration == null || configuration.Count == 0)
            {
                exceptionMsg = "Configuration for the authentication plugin not found from the registry.";
            }
            else if (!configuration.Contains(LDAP_SERVER_ADDRESS))
            {
                exceptionMsg = "LDAP server address not found from the registry.";
            }
            else if (!configuration.Contains(USER_DN_PATTERN))
            {
                exceptionMsg = "User DN pattern not found from the registry.";
            }
            else if (!configuration[USER_DN_PATTERN].Contains(USER_NAME_REPLACE_TEXT))
            {
                // The placeholder test is a case-sensitive substring match, so "<username>" would
                // be rejected.
                exceptionMsg = "The 'UserDNPattern' registry value data is incorrectly formed.";
            }

            if (exceptionMsg != null)
            {
                throw new Exception(exceptionMsg);
            }

            // Both required values are taken as-is, without trimming.
            this.ldapServerAddress = configuration[LDAP_SERVER_ADDRESS];
            this.userDNPattern = configuration[USER_DN_PATTERN];

            // Convert.ToInt32 throws FormatException on text that is not a number, and that
            // exception aborts Validate.
            this.ldapServerConnectionTimeOut = Convert.ToInt32(configuration.GetValueOrDefault(LDAP_SERVER_CONNECTION_TIME_OUT, "30"));
            this.ldapServerProtocalVersion = Convert.ToInt32(configuration.GetValueOrDefault(LDAP_SERVER_PROTOCOL_VERSION, "3"));
            this.ldapServerAuthenticationType = Convert.ToInt32(configuration.GetValueOrDefault(LDAP_SERVER_AUTHENTICATION_TYPE, "1"));

            // If domain is in configuration, we use it.
            this.configuredDomain = configuration.GetValueOrDefault(CONFIGURED_DOMAIN);
            this.clientCertificatePath = configuration.GetValueOrDefault(CLIENT_CERTIFICATE_PATH);
            // Convert.ToBoolean accepts only "true" or "false", in any letter case, so values such
            // as "1" or "yes" throw.
            this.useSSL = Convert.ToBoolean(configuration.GetValueOrDefault(USE_SECURE_SOCKET_LAYER, "false"));
            // If the Verify server certificate is not explicitly set to false, the verification is done.
            this.verifyServerCertificate = Convert.ToBoolean(configuration.GetValueOrDefault(VERIFY_SERVER_CERTIFICATE, "true"));
            // Stored as an integer and cast to X509RevocationMode in ServerCallback.
            this.serverCertificateRevocationMode = Convert.ToInt32(configuration.GetValueOrDefault(SERVER_CERTIFICATE_REVOCATION_MODE, "1"));

            // The default of -1 is a marker meaning the port was not configured.
            this.ldapServerPort = Convert.ToInt32(configuration.GetValueOrDefault(LDAP_SERVER_PORT, "-1"));
            if (this.ldapServerPort < 0)
            {
                // For any negative port, 636 is used with SSL and 389 without, which are the
                // standard LDAPS and LDAP ports; zero and positive values are kept as given.
                this.ldapServerPort = this.useSSL ? 636 : 389; // Toggle to standard ports if negative value found.
            }           
        }

        /// <summary>
        /// Reads provided credentials from User.
        /// </summary>
        /// <param name="authdata">Credentials for authentication</param>
        /// <remarks>
        /// If reading authentication data fails, an exception is thrown.
        /// </remarks>
        private void ReadCredential(IStringDictionary authdata)
        {
            string exceptionMsg = null;
            
            // Both the name and the password must be present and non-empty, so empty passwords are
            // refused before any bind is attempted.
            if (authdata == null || authdata.Count == 0)
            {
                exceptionMsg = "Authentication data not found.";
            }
            else if (!authdata.Contains(USERNAME) || string.IsNullOrEmpty(authdata[USERNAME]) ||
                !authdata.Contains(PASSWORD) || string.IsNullOrEmpty(authdata[PASSWORD]))
            {
                exceptionMsg = "Authentication credentials not found.";
            }

            if (exceptionMsg != null)
            {
                throw new Exception(exceptionMsg);
            }
          
            this.username = authdata[USERNAME];
            // The field keeps the raw name for the result claim, while this local copy is escaped
            // so that it can go inside a DN.
            string username = this.EscapeDN(this.username);
            string password = authdata[PASSWORD];

            // A domain in the authentication data takes precedence when it is not blank or
            // whitespace; otherwise the configured domain is used if there is one.
            if (authdata.Contains(DOMAIN) && authdata[DOMAIN].Trim() != "")
            {
                this.domain = authdata[DOMAIN];
            }
            else if (this.configuredDomain != null)
            {
                this.domain = this.configuredDomain;
            }

            // Create patterns with given format.
            if (this.credentials == null)
            {
                // The list is created once and cleared on later calls, so credentials from an
                // earlier validation never mix with new ones.
                this.credentials = new List<NetworkCredential>();
            }
            else
            {
                this.credentials.Clear();
            }

            // Several DN patterns may be given separated by semicolons; empty pieces are dropped
            // and each piece is trimmed.
            foreach (string fUserDNPattern in this.userDNPattern.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // For example, pattern "uid=<USERNAME>,ou=a; cn=<USERNAME>,ou=b" and user "j,x"
                // give two credentials, "uid=j\2cx,ou=a" and "cn=j\2cx,ou=b", each with its own
                // SecureString copy of the password.
                NetworkCredential credential = new NetworkCredential(
                    fUserDNPattern.Trim().Replace(USER_NAME_REPLACE_TEXT, username), ConvertToSecurePassword(password));
                this.credentials.Add(credential);
            }
        }

        /// <summary>
        /// Escapes the special characters of a DN attribute value.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private string EscapeDN(string name)
        {
            StringBuilder sb = new StringBuilder();
            // A leading space or '#' gets a backslash in front, because both have special meaning
            // at the start of a DN value.
            if (name.Length > 0 && (name[0] == ' ' || name[0] == '#'))
            {
                sb.Append('\\');
            }

            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                // Each DN special character is replaced by a backslash and its two-digit hex code,
                // and every other character is copied unchanged, so "a+b" becomes "a\2bb".
                switch (c)
                {
                    case ',': sb.Append("\\2c"); break;
                    case '+': sb.Append("\\2b"); break;
                    case '"': sb.Append("\\22"); break;
                    case '\\': sb.Append("\\5c"); break;
                    case '<': sb.Append("\\3c"); break;
                    case '>': sb.Append("\\3e"); break;
                    case ';': sb.Append("\\3b"); break;
                    case '=': sb.Append("\\3d"); break;
                    case '/': sb.Append("\\2f"); break;
                    default: sb.Append(c); break;
                }
            }
            // A backslash is appended after a trailing space; the length test means a
            // one-character name " " gets only the leading backslash added above.
            if (name.Length > 1 && name[name.Length - 1] == ' ')
            {
                sb.Append('\\');
            }

            return sb.ToString();
        }
        

        /// <summary>
        /// Convert a string to a SecureString
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        private SecureString ConvertToSecurePassword(string password)
        {
            // The password is copied one character at a time into a SecureString, which
            // NetworkCredential accepts.
            SecureString result = new SecureString();
            foreach (char c in password)
            {
                result.AppendChar(c);
            }
            // The string is made read-only so that it cannot be changed after it is handed to the
            // credential.
            result.MakeReadOnly();
            return result;
        }   

        /// <summary>
        /// Called during the TLS handshake; returning true accepts the server, and throwing makes
        /// the bind fail.
        /// </summary>
        public bool ServerCallback(LdapConnection connection, X509Certificate certificate)
        {
            if(verifyServerCertificate)
            {
                X509Certificate2 cert2 = new X509Certificate2(certificate);
                X509Chain verifychain = new X509Chain();
                // Revocation checking follows the configured mode, so with the default mode the
                // chain build may need network access to revocation sources.
                verifychain.ChainPolicy.RevocationMode = (X509RevocationMode)serverCertificateRevocationMode;

                // The certificate is rejected if the chain cannot be built or if the chain reports
                // any status entry at all, even when Build returned true.
                if(!verifychain.Build(cert2) || verifychain.ChainStatus.Length!=0)
                {
                    // there are status codes and certificate verification failed
                    string errmsg = "The verification of the LDAP server certificate failed.";
                    if (verifychain.ChainStatus.Length != 0)
                    {
                        // Only the first status entry is added to the message.
                        errmsg = errmsg + "\n" + verifychain.ChainStatus[0].StatusInformation;
                    }
                    throw new Exception(errmsg);
                }
            }
            // Reached when verification is turned off or the chain passed, and the server
            // certificate is then accepted.
            return true;
        }

        public X509Certificate ClientCallback(LdapConnection connection, byte[][] trustedCAs)
        {
            // With no path configured, no client certificate is offered to the server.
            if (this.clientCertificatePath == null)
            {
                return null;
            }

            X509Certificate certificate = new X509Certificate();

            // Loads the certificate from the configured file path; a missing or unreadable file
            // throws during the handshake.
            certificate.Import(this.clientCertificatePath);

            // The certificate is both added to the connection and returned to the caller of the
            // callback.
            connection.ClientCertificates.Add(certificate);

            return certificate;
        }
    }
}
