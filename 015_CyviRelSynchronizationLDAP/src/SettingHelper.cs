/*
 * Reads the directory connection settings once, at construction, fills defaults for missing keys,
 * and logs them with the password masked. It then builds DirectoryEntry objects for Connector.
 * Each builder call stores the LDAP path, the search filter and sometimes the attribute list in
 * fields that Connector's search reads afterwards through LDAPFilter and LDAPProperties. Because
 * these fields are shared, a later builder call replaces the filter of an earlier one, so each
 * search must directly follow its own builder call on the same instance. The remaining getters
 * expose the parsed settings.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.DirectoryServices;
using System.Text;
using CyviRel.SynchronizationProviders;

namespace CyviRel.Synchronization.LDAP
{
    class SettingHelper
    {
        /// <summary>
        /// Kept for the warning logs written when parsing the settings fails.
        /// </summary>
        private ISynchronizationStringDictionary PluginSettings;
        /// <summary>
        /// Set from the numeric LdapAuthType setting and passed to every DirectoryEntry.
        /// </summary>
        private AuthenticationTypes AuthType;

        /// <summary>
        /// Used only until the constructor overwrites them with the parsed setting or the same
        /// default.
        /// </summary>
        private int maxLoginAttempts = 3;
        private int waitBetweenLoginAttemptsInMilliseconds = 5 * 1000;

        private string LdapHost = "";
        private string LdapOUPropertyValue = "";
        private string LdapGroupPropertyValue = "";
        private string LdapUserPropertyValue = "";
        private string LdapUsernamePropertyValue = "";
        private string LdapEmailPropertyValue = "";
        private string LdapGivenNamePropertyValue = "";
        private string LdapSurnamePropertyValue = "";
        private string LdapDNPathPropertyValue = "";
        private string LdapPort = "";
        /// <summary>
        /// Bind account name for DirectoryEntry, not the username attribute; that attribute name is
        /// LdapUsernamePropertyValue.
        /// </summary>
        private string LdapUserID = "";
        private string LdapPassword = "";
        private string LdapAuthType = "";
        private string LDAPPath = string.Empty;
        /// <summary>
        /// Written by the builder methods and read by Connector's search; it stays empty until the
        /// first builder call.
        /// </summary>
        private string ldapFilter = string.Empty;
        /// <summary>
        /// Attributes the search asks for. The group and OU builders leave this unchanged, so it
        /// keeps the empty array or whatever an earlier builder set.
        /// </summary>
        private string[] ldapProperties = new string[]{};
        private string ldapDC = "";
        private string LdapGroupsContainMembersSetting;
        private string LdapGroupsContainMembersAttributeSetting;

        /// <summary>
        /// Both values go to DirectorySearcher: a page size of 0 turns paging off, and a size limit
        /// of 0 leaves the limit to the server.
        /// </summary>
        public int MaximumPageSize
        {
            get { return 0; } // No limit
        }

        public int MaxLoginAttempts
        {
            get { return this.maxLoginAttempts; }
            set { this.maxLoginAttempts = value; }
        }

        public int WaitBetweenLoginAttemptsInMilliseconds
        {
            get { return this.waitBetweenLoginAttemptsInMilliseconds; }
            set { this.waitBetweenLoginAttemptsInMilliseconds = value; }
        }

        public int MaximumSizeLimit
        {
            get { return 0; } // No limit
        }

        public string LdapDC
        {
            get { return this.ldapDC; }
        }

        public string LDAPFilter
        {
            get { return this.ldapFilter; }
        }

        public string LdapPathValue
        {
            get { return this.LdapDNPathPropertyValue; }
        }

        public string LdapGivenNameValue
        {
            get { return this.LdapGivenNamePropertyValue; }
        }

        public string LdapSurnameValue
        {
            get { return this.LdapSurnamePropertyValue; }
        }

        public string LdapEmailValue
        {
            get { return this.LdapEmailPropertyValue; }
        }

        /// <summary>
        /// Returns the username attribute name (default "uid"), which is used in filters and to
        /// read member names; it is not the bind account LdapUserID.
        /// </summary>
        public string LdapUserIDValue
        {
            get { return this.LdapUsernamePropertyValue; }
        }

        public string[] LDAPProperties
        {
            get { return this.ldapProperties; }
        }
        /// <summary>
        /// Trimmed, case-insensitive match on "TRUE": " true " gives true, while "yes" or the
        /// default "FALSE" gives false.
        /// </summary>
        public bool LdapGroupsContainMembers
        {
            get
            {
                if (LdapGroupsContainMembersSetting.Trim().ToUpper().Equals("TRUE"))
                    return true;
                else
                    return false;
            }
        }
        public string LdapGroupsContainMembersAttribute
        {
            get
            {
                return LdapGroupsContainMembersAttributeSetting;
            }
        }
        public SettingHelper(ISynchronizationStringDictionary pluginSettings)
        {
            this.PluginSettings = pluginSettings;
            this.SetConnectionSettings(pluginSettings);
        }

        /// <summary>
        /// Each key falls back to a default when absent, e.g. LdapPort "389" and LdapAuthType "0".
        /// The collected text is logged as Information, which WriteToApplicationLog writes only
        /// when EnableLogging is "true".
        /// </summary>
        private void SetConnectionSettings(ISynchronizationStringDictionary pluginSettings)
        {
            try
            {
                string msg = "Setting up the connection to LDAP with the following parameters: " + Environment.NewLine + Environment.NewLine;

                this.LdapHost = pluginSettings.Contains("LdapHost") ? pluginSettings["LdapHost"] : "";
                msg += "LdapHost -> " + this.LdapHost + Environment.NewLine;
                this.ldapDC = pluginSettings.Contains("LdapDC") ? pluginSettings["LdapDC"] : "";
                msg += "LdapDC -> " + this.ldapDC + Environment.NewLine;
                this.LdapUserID = pluginSettings.Contains("LdapUserID") ? pluginSettings["LdapUserID"] : "";
                msg += "LdapUserID -> " + this.LdapUserID + Environment.NewLine;
                string encryptedPassword = pluginSettings.Contains("LdapPassword") ? pluginSettings["LdapPassword"] : "";
                // The stored value is decrypted only when present, and a missing or empty key
                // leaves an empty password. Only asterisks reach the log.
                this.LdapPassword = string.IsNullOrEmpty(encryptedPassword) ? "" : EncryptorLib.Encryptor.Decrypt(pluginSettings["LdapPassword"]);
                msg += "LdapPassword -> " + (string.IsNullOrEmpty(encryptedPassword) ? "" : "********") + Environment.NewLine;
                this.LdapAuthType = pluginSettings.Contains("LdapAuthType") ? pluginSettings["LdapAuthType"] : "0";
                msg += "LdapAuthType -> " + this.LdapAuthType + Environment.NewLine;
                this.AuthType = this.ParseAuthenticationType(this.LdapAuthType);
                this.LdapOUPropertyValue = pluginSettings.Contains("LdapOUPropertyValue") ? pluginSettings["LdapOUPropertyValue"] : "OrganizationalUnit";
                msg += "LdapOUPropertyValue -> " + this.LdapOUPropertyValue + Environment.NewLine;
                this.LdapGroupPropertyValue = pluginSettings.Contains("LdapGroupPropertyValue") ? pluginSettings["LdapGroupPropertyValue"] : "posixGroup";
                msg += "LdapGroupPropertyValue -> " + this.LdapGroupPropertyValue + Environment.NewLine;
                this.LdapUsernamePropertyValue = pluginSettings.Contains("LdapUsernamePropertyValue") ? pluginSettings["LdapUsernamePropertyValue"] : "uid";
                msg += "LdapUsernamePropertyValue -> " + this.LdapUsernamePropertyValue + Environment.NewLine;
                this.LdapUserPropertyValue = pluginSettings.Contains("LdapUserPropertyValue") ? pluginSettings["LdapUserPropertyValue"] : "posixAccount";
                msg += "LdapUserPropertyValue -> " + this.LdapUserPropertyValue + Environment.NewLine;
                this.LdapPort = pluginSettings.Contains("LdapPort") ? pluginSettings["LdapPort"] : "389";
                msg += "LdapPort -> " + this.LdapPort + Environment.NewLine;
                this.LdapDNPathPropertyValue = pluginSettings.Contains("LdapDNPathPropertyValue") ? pluginSettings["LdapDNPathPropertyValue"] : "adspath";
                msg += "LdapDNPathPropertyValue -> " + this.LdapDNPathPropertyValue + Environment.NewLine;
                this.LdapEmailPropertyValue = pluginSettings.Contains("LdapEmailPropertyValue") ? pluginSettings["LdapEmailPropertyValue"] : "mail";
                msg += "LdapEmailPropertyValue -> " + this.LdapEmailPropertyValue + Environment.NewLine;
                // int.Parse throws FormatException for text such as "three" and OverflowException
                // for values beyond Int32. Both are logged below and rethrown, so the constructor
                // fails.
                this.MaxLoginAttempts = int.Parse(pluginSettings.Contains("MaxLoginAttempts") ? pluginSettings["MaxLoginAttempts"] : "3");
                msg += "MaxLoginAttempts -> " + this.MaxLoginAttempts.ToString() + Environment.NewLine;
                this.WaitBetweenLoginAttemptsInMilliseconds = int.Parse(pluginSettings.Contains("WaitBetweenLoginAttemptsInMilliseconds") ? pluginSettings["WaitBetweenLoginAttemptsInMilliseconds"] : "5000");
                msg += "WaitBetweenLoginAttemptsInMilliseconds -> " + this.WaitBetweenLoginAttemptsInMilliseconds.ToString() + Environment.NewLine;
                this.LdapGivenNamePropertyValue = pluginSettings.Contains("LdapGivenNamePropertyValue") ? pluginSettings["LdapGivenNamePropertyValue"] : "givenName";
                msg += "LdapGivenNamePropertyValue -> " + this.LdapGivenNamePropertyValue + Environment.NewLine;
                this.LdapSurnamePropertyValue = pluginSettings.Contains("LdapSurnamePropertyValue") ? pluginSettings["LdapSurnamePropertyValue"] : "sn";
                msg += "LdapSurnamePropertyValue -> " + this.LdapSurnamePropertyValue + Environment.NewLine;
                this.LdapGroupsContainMembersSetting = pluginSettings.Contains("LdapGroupsContainMembers") ? pluginSettings["LdapGroupsContainMembers"] : "FALSE";
                msg += "LdapGroupsContainMembers -> " + this.LdapGroupsContainMembersSetting + Environment.NewLine;
                this.LdapGroupsContainMembersAttributeSetting = pluginSettings.Contains("LdapGroupsContainMembersAttribute") ? pluginSettings["LdapGroupsContainMembersAttribute"] : "member";
                msg += "LdapGroupsContainMembersAttribute -> " + this.LdapGroupsContainMembersAttributeSetting + Environment.NewLine;
                Log.WriteToApplicationLog(msg, EventLogEntryType.Information, pluginSettings);

            }
            catch (FormatException)
            {
                // These warnings are written whatever EnableLogging says, and throw; passes on the
                // original exception unchanged.
                Log.WriteToApplicationLog("Setting LDAP configuration failed. Bad Format.:\n\n", EventLogEntryType.Warning, this.PluginSettings);
                throw;
            }
            catch (OverflowException)
            {
                Log.WriteToApplicationLog("Setting LDAP configuration failed. Int32 overflow.:\n\n", EventLogEntryType.Warning, this.PluginSettings);
                throw;
            }
            catch (Exception ex)
            {
                Log.WriteToApplicationLog("Setting LDAP configuration failed:\n\n" + ex, EventLogEntryType.Warning, this.PluginSettings);
                throw;
            }
        }
        /// <summary>
        /// Exact string match on "0" to "10": "5" gives Secure, while " 5", "11" or "abc" fall
        /// through to None. With the default "0", binds are anonymous.
        /// </summary>
        private AuthenticationTypes ParseAuthenticationType(string authType)
        {
            try
            {
                switch (authType)
                {
                    case "0":
                        return AuthenticationTypes.Anonymous;
                    case "1":
                        return AuthenticationTypes.None;
                    case "2":
                        return AuthenticationTypes.Encryption;
                    case "3":
                        return AuthenticationTypes.FastBind;
                    case "4":
                        return AuthenticationTypes.Encryption;
                    case "5":
                        return AuthenticationTypes.Secure;
                    case "6":
                        return AuthenticationTypes.ServerBind;
                    case "7":
                        return AuthenticationTypes.ReadonlyServer;
                    case "8":
                        return AuthenticationTypes.Sealing;
                    case "9":
                        return AuthenticationTypes.Delegation;
                    case "10":
                        return AuthenticationTypes.Signing;
                    default:
                        return AuthenticationTypes.None;
                }
            }
            catch (Exception ex)
            {
                Log.WriteToApplicationLog("Unknown authentication type: " + authType + "\n\n" + ex, EventLogEntryType.Warning, this.PluginSettings);
                throw;
            }
        }
        /// <summary>
        /// Builds an entry with the configured bind account, password and authentication type. The
        /// caller owns the entry, and Connector disposes it in a using block.
        /// </summary>
        private DirectoryEntry LDAPConnections(string ldapPath)
        {
            return new DirectoryEntry(ldapPath, this.LdapUserID, this.LdapPassword, this.AuthType);
        }

        /// <summary>
        /// Replaces backslash, asterisk, parentheses and NUL with the backslash-hex form used in
        /// LDAP filters, so "a*b" becomes "a\2ab" and matches literally. Null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        public string LDAPSetting()
        {
            return string.Format("LDAP://{0}:{1}", this.LdapHost, this.LdapPort);
        }

        public DirectoryEntry SetLDAPGetAllGroupFilter(string baseDC)
        {
            LDAPPath = string.Format("LDAP://{0}:{1}/{2}", this.LdapHost, this.LdapPort, baseDC);
            ldapFilter = string.Format("(&(objectClass={0}))", this.LdapGroupPropertyValue);

            return LDAPConnections(LDAPPath);
        }
        /// <summary>
        /// groupName is a group DN, so the entry points at the group itself. The filter and
        /// attributes change only in contain-members mode, where a search below the group looks for
        /// user objects and loads only the username attribute. Otherwise Connector reads the member
        /// attribute from this entry and no search runs.
        /// </summary>
        public DirectoryEntry SetLDAPGetAllUserOfGroupFilter(string groupName)
        {
            LDAPPath = string.Format("LDAP://{0}:{1}/{2}", this.LdapHost, this.LdapPort, groupName);
            if (LdapGroupsContainMembers)
            {
                ldapFilter = string.Format("(&(objectClass={0}))", this.LdapUserPropertyValue);
                ldapProperties = new string[] { this.LdapUsernamePropertyValue };
            }
            return LDAPConnections(LDAPPath);
        }
        /// <summary>
        /// Only the account name is escaped; the class and attribute names are used from settings
        /// as they are. With defaults, "j(doe" gives
        /// "(&amp;(objectClass=posixAccount)(uid=j\28doe))".
        /// </summary>
        public DirectoryEntry SetLDAPUserFilter(string baseDC, string username)
        {
            LDAPPath = string.Format("LDAP://{0}:{1}/{2}", this.LdapHost, this.LdapPort, baseDC);
            ldapFilter = string.Format("(&(objectClass={0})({1}={2}))", this.LdapUserPropertyValue, this.LdapUserIDValue, EscapeLdapFilterValue(username));
            ldapProperties = new string[] { this.LdapEmailPropertyValue, this.LdapSurnamePropertyValue, this.LdapGivenNamePropertyValue };

            return LDAPConnections(LDAPPath);
        }

        /// <summary>
        /// Filters on the OU class, "(&amp;(objectClass=OrganizationalUnit))" by default, and
        /// leaves the attribute list untouched.
        /// </summary>
        public DirectoryEntry LDAPOUFilter(string baseDC)
        {
            LDAPPath = string.Format("LDAP://{0}:{1}/{2}", this.LdapHost, this.LdapPort, baseDC);
            ldapFilter = string.Format("(&(objectClass={0}))", this.LdapOUPropertyValue);

            return LDAPConnections(LDAPPath);
        }
    }
}
