/*
 * Answers the synchronization's directory queries by delegating to whichever connector the
 * settings select: user lookup by down-level name, group names, group members and domains. The
 * constructor builds an AuthenticationHelper, and its IsMicrosoftGraphAPIUsed flag decides whether
 * a Microsoft Graph or an Azure AD Graph connector is created. The other connector stays null, and
 * each public method branches on that null check. Microsoft Graph calls are asynchronous and are
 * waited on with Result, so their failures surface as AggregateException. FormatHelper converts
 * down-level names to UPNs for lookups and UPNs back to down-level names for results.
 */
using System.Collections.Generic;
using CyviRel.SynchronizationProviders;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using System.Linq;
using Newtonsoft.Json.Linq;
using Microsoft.Graph;

namespace CyviRel.Synchronization.AzureAD
{
    /// <summary>
    /// Authenticates and connects to Azure Active Directory.
    /// </summary>
    public class AzureActiveDirectoryHelper
    {
        private MicrosoftGraphAPIConnector MicrosoftGraphAPIConnector;
        private AzureADGraphAPIConnector AzureADGraphAPIConnector;
        private FormatHelper FormatHelper;
        private ISynchronizationStringDictionary PluginSettings;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pluginSettings">Collection of settings for the plugin such as tenant name, resource URL etc.</param>
        public AzureActiveDirectoryHelper(string domain, ISynchronizationStringDictionary pluginSettings)
        {
            // Used only to choose and construct the connector; this class keeps no reference to
            // it.
            AuthenticationHelper authenticationHelper = new AuthenticationHelper( domain, pluginSettings );
            this.MicrosoftGraphAPIConnector = null;
            this.AzureADGraphAPIConnector = null;
            // After this branch exactly one of the two connectors is non-null.
            if ( authenticationHelper.IsMicrosoftGraphAPIUsed )
            {
                this.MicrosoftGraphAPIConnector =
                    new MicrosoftGraphAPIConnector( authenticationHelper, pluginSettings );
            }
            else
            {
                this.AzureADGraphAPIConnector =
                    new AzureADGraphAPIConnector( authenticationHelper );
            }
            this.FormatHelper = new FormatHelper( pluginSettings );
            this.PluginSettings = pluginSettings;
        }

        /// <summary>
        /// Get the full UPN and email based on already fetched user account name from Active Directory.
        /// </summary>
        /// <param name="downLevelAccountName">Account name from where the full UPN and email are fetched (for example FirstDomain\\Person).</param>
        /// <param name="email">Output parameter, where found email is returned.</param>
        /// <param name="fullName">Output parameter, where found full UPN is returned (form is Person@FirstDomain.com).</param>
        public void GetFullNameAndEmailFromDomain(string downLevelAccountName, out string email, out string fullName)
        {
            // The lookup key is the UPN built from the down-level name, not the name as passed in.
            string userPrincipalName = this.FormatHelper.DownLevelToUPN(downLevelAccountName);

            string mail = string.Empty;
            string displayName = string.Empty;

            if (this.MicrosoftGraphAPIConnector != null)
            {
                Microsoft.Graph.User user = this.MicrosoftGraphAPIConnector.GetUserAsync( userPrincipalName ).Result;
                mail = user.Mail;
                // The email fallback order is Mail, then the first alternative address, then an
                // empty string; the same order holds in the Azure AD Graph branch.
                if ( string.IsNullOrEmpty( mail ) )
                {
                    mail = GetOtherMail( user );
                }
                displayName = string.IsNullOrEmpty( user.DisplayName ) ? string.Empty : user.DisplayName;
            }
            else
            {
                Microsoft.Azure.ActiveDirectory.GraphClient.User user = this.AzureADGraphAPIConnector.GetUser( userPrincipalName );
                mail = user.Mail;
                if ( string.IsNullOrEmpty( mail ) )
                {
                    mail = user.OtherMails.Count > 0 ? user.OtherMails.First() : "";
                }
                // Here DisplayName is passed through unchanged, so fullName can be null, whereas
                // the Microsoft Graph branch turns a missing name into an empty string.
                displayName = user.DisplayName;
            }
            email = mail;
            fullName = displayName;
        }

        /// <summary>
        /// Gets the names of all groups in Active Directory.
        /// </summary>
        public List<string> GetGroupNames( int maxCount, out bool maxGroupCountExceeded )
        {
            List<string> groupNames = new List<string>();

            if ( this.MicrosoftGraphAPIConnector != null )
            {
                // Item1 holds the groups and Item2 tells whether maxCount was exceeded; both
                // branches set the out flag from the connector's answer.
                var result = this.MicrosoftGraphAPIConnector.GetAllGroupsAsync( maxCount ).Result;
                List<Microsoft.Graph.Group> groups = result.Item1;
                maxGroupCountExceeded = result.Item2;
                foreach ( Microsoft.Graph.Group group in groups )
                {
                    // Names are added in the order the connector returns them, with no removal of
                    // duplicates.
                    groupNames.Add( group.DisplayName );
                }
            }
            else
            {
                IEnumerable<IGroup> Groups = this.AzureADGraphAPIConnector.GetAllGroups( maxCount, out maxGroupCountExceeded );
                foreach (IGroup group in Groups)
                {
                    groupNames.Add(group.DisplayName);
                }
            }

            return groupNames;
        }

        /// <summary>
        /// Gets all the users in a group.
        /// </summary>
        /// <param name="groupName">Name of the group.</param>
        public List<string> GetUsersOfGroup( string groupName, int maxCount, GroupImportMode importMode)
        {
            // A missing DetectExternalAccounts setting means true, and the value is compared
            // case-insensitively, unlike the flags in AuthenticationHelper.
            string DetectExternalAccountsValue = PluginSettings.Contains( "DetectExternalAccounts" ) ? PluginSettings[ "DetectExternalAccounts" ] : "true";
            bool DetectExternalAccounts = DetectExternalAccountsValue.ToLowerInvariant() == "true";

            List<string> userNames = new List<string>();

            if ( this.MicrosoftGraphAPIConnector != null )
            {
                List<Microsoft.Graph.User> users = this.MicrosoftGraphAPIConnector.GetUsersOfGroupAsync(groupName, maxCount, importMode).Result;
                foreach ( Microsoft.Graph.User user in users )
                {
                    string UserPrincipalName = user.UserPrincipalName;
                    // This branch passes only the first alternative address from GetOtherMail,
                    // never user.Mail, as the name source for external users.
                    string mail = GetOtherMail( user );
                    string UserAccountName = GetUserAccountName( DetectExternalAccountsValue, DetectExternalAccounts, UserPrincipalName, mail );

                    // Users whose name resolves to empty, such as external users without a usable
                    // address, are left out of the result.
                    if ( UserAccountName.Length > 0 )
                    {
                        userNames.Add( UserAccountName );
                    }
                }
            }
            else
            {
                // Cast throws InvalidCastException if the connector yields an element that is not
                // an IUser.
                List<IUser> users = this.AzureADGraphAPIConnector.GetUsersOfGroup( groupName, maxCount, importMode ).Cast<IUser>().ToList();
                foreach ( IUser user in users )
                {
                    string UserPrincipalName = user.UserPrincipalName;
                    string mail = ( user.OtherMails.Count() >= 1 ) ? user.OtherMails[ 0 ] : string.Empty;
                    string UserAccountName = GetUserAccountName( DetectExternalAccountsValue, DetectExternalAccounts, UserPrincipalName, mail );

                    if ( UserAccountName.Length > 0 )
                    {
                        userNames.Add( UserAccountName );
                    }
                }
            }
            
            return userNames;
        }

        /// <summary>
        /// Gets the user logon name.
        /// </summary>
        private string GetUserAccountName( string detectExternalAccountsValue, bool detectExternalAccounts, string userPrincipalName, string mail )
        {
            string UserAccountName = string.Empty;

            if ( userPrincipalName != null && userPrincipalName.Length > 0 )
            {
                if ( detectExternalAccounts && userPrincipalName.Contains( "#EXT#@" ) )
                {
                    // This is an external user but we need the internal user name rather than the external one.
                    if ( mail != null && mail.Length > 0 && mail.IndexOf( '\\' ) == -1 && mail.IndexOf( '/' ) == -1 )
                    {
                        UserAccountName = mail;
                    }
                }
                else
                {
                    UserAccountName = this.FormatHelper.UPNToDownLevel( userPrincipalName );
                }
            }

            return UserAccountName;
        }

        /// <summary>
        /// Gets all available domains in the Azure Active Directory.
        /// </summary>
        /// <returns>List of all domains.</returns>
        public List<string> GetAllDomains()
        {
            List<string> domainNames = new List<string>();

            if ( this.MicrosoftGraphAPIConnector != null )
            {
                // Microsoft Graph carries the domain name in Id and Azure AD Graph carries it in
                // Name, so both branches yield plain domain name strings.
                List<Microsoft.Graph.Domain> domains = this.MicrosoftGraphAPIConnector.GetDomainsAsync().Result;
                foreach ( Microsoft.Graph.Domain domain in domains )
                {
                    domainNames.Add( domain.Id );
                }
            }
            else
            {
                List<Microsoft.Azure.ActiveDirectory.GraphClient.VerifiedDomain> domains = this.AzureADGraphAPIConnector.GetDomains();
                foreach ( Microsoft.Azure.ActiveDirectory.GraphClient.VerifiedDomain domain in domains )
                {
                    domainNames.Add( domain.Name );
                }
            }

            return domainNames;
        }

        /// <summary>
        /// Tries to find alternative email (otherMails) of an user.
        /// </summary>
        /// <param name="user">user</param>
        /// <returns>Found alternative email or empty string.</returns>
        private string GetOtherMail( Microsoft.Graph.User user )
        {
            string otherMail = string.Empty;
            // The untyped "otherMails" entry is preferred and must be a JArray, or the cast
            // throws; the text of its first element is returned. A null user gives an empty
            // string.
            if ( user != null && user.AdditionalData != null && user.AdditionalData.ContainsKey( "otherMails" ) )
            {
                var otherMails = (JArray)user.AdditionalData[ "otherMails" ];
                if ( otherMails != null && otherMails.Count > 0 )
                {
                    otherMail = otherMails.First.ToString();
                }
            }
            else if ( user != null && user.OtherMails != null && user.OtherMails.Count() > 0 )
            {
                otherMail = user.OtherMails.ToList()[ 0 ];
            }
            return otherMail;
        }
    }
}
