/*
 * Holds advanced connector settings as a data contract whose members serialize under the
 * camel-case names given in their DataMember attributes. The other attributes set which level may
 * change each value and how a configuration editor shows it. Two read-only TimeSpan properties
 * turn the stored integer counts into durations for callers.
 */
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration
{
    [DataContract]
    public class AdvancedSettings
    {
        /// <summary>
        /// Converts the stored count with no debug switch, so the default 5 gives five minutes.
        /// </summary>
        public TimeSpan MaxClientContextAge
            => TimeSpan.FromMinutes(MaxClientAgeInMinutes);

        /// <summary>
        /// Private yet marked with DataMember, which keeps it in the data contract. Unlike the
        /// other settings, it may be changed at repository-session level.
        /// </summary>
        [DataMember(Name = "maxClientAgeInMinutes"), SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.RepositorySession), JsonConfEditor(Hidden = true, DefaultValue = 5)]
        int MaxClientAgeInMinutes { get; set; } = 5;

        [DataMember(Name = "disableSharingLinks"), SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.Configuration), JsonConfEditor(Label = "Disable Sharing Links", HelpText = "If this is set to true, files shared using sharing links are not visible.", DefaultValue = true, Hidden = true)]
        public bool DisableSharingLinks { get; set; } = true;

        [DataMember(Name = "appendDomainToGroupName"), SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.Configuration), JsonConfEditor(Label = "Append Azure AD Domain Name To Group Name", HelpText = "Specifies whether the domain name is appended to the group name in the format \"domain name\\group name\" for external repository user groups imported from Azure AD.", DefaultValue = false)]
        public bool AppendDomainToGroupName { get; set; }

        /// <summary>
        /// Expected as two domain names separated by a colon. Null, the default, leaves the initial
        /// domain name in use.
        /// </summary>
        [DataMember(Name = "aadDomainNameMappingRule"), SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.Configuration), JsonConfEditor(Label = "Azure AD Domain Name Mapping", HelpText = "Specifies the mapping between Azure AD initial domain name and custom domain name. Enter the mapping in the format <initial domain name>:<custom domain name> (for example, \"mycompany.onmicrosoft.com:mycompany.com\"). By default, the initial domain name is used.", DefaultValue = null)]
        public string AADDomainNameMappingRule { get; set; }

        [DataMember(Name = "showLocationAsServerPath"), SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.Configuration), JsonConfEditor(Hidden = true,DefaultValue = false)]
        public bool ShowLocationAsServerPath { get; set; }

        /// <summary>
        /// The number is read in minutes, or in seconds when debugging is on; the default of 60
        /// gives an hour normally and a minute in debug.
        /// </summary>
        public TimeSpan AuthenticationSyncPeriod
        {
            get
            {
                // With EnableDebug set, a stored 30 gives thirty seconds; without it, thirty
                // minutes.
                if(this.EnableDebug)
                {
                        return TimeSpan.FromSeconds(AuthenticationSyncPeriodInMinutes);
                }
                return TimeSpan.FromMinutes(AuthenticationSyncPeriodInMinutes);
            }
        }

        /// <summary>
        /// Carries no SecurityAttribute, unlike the other stored settings. Its only effect shown
        /// here is switching AuthenticationSyncPeriod between seconds and minutes.
        /// </summary>
        [DataMember(Name = "enableDebug"), JsonConfEditor(Hidden = true)]
        public bool EnableDebug { get; set; }

        /// <summary>
        /// Read in minutes (seconds in debug) by AuthenticationSyncPeriod; the minimum of 1 keeps
        /// the period above zero.
        /// </summary>
        [DataMember(Name = "authenticationUpdatePeriodInMinutes"), SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.Configuration), JsonConfIntegerEditor(Hidden = true, DefaultValue = 60, Min = 1)]
        public int AuthenticationSyncPeriodInMinutes { get; set; } = 60;
    }
}
