/*
 * Maps an external repository group claim to an internal user group ID, and looks up known group
 * names by ID prefix.
 */
using SolviVio.Configuration;
using System;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration
{
    [System.Runtime.Serialization.DataContract]
    public class SecurityGroup
    {
        [System.Runtime.Serialization.DataMember(Name = "claim")]
        [JsonConfEditor(Label = "ID of External Repository User Group", HelpText = "The identifier of the external repository user group.", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string Claim { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "userGroupID")]
        [JsonConfEditor(Label = "ID of Internal User Group", HelpText = "The identifier of the internal user group.", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public int UserGroupID { get; set; }

        public SecurityGroup(string claim, int userGroupID)
        {
            Claim = claim;
            UserGroupID = userGroupID;
        }

        /// <summary>
        /// A group counts as known when the lookup returns anything but an empty string, so a
        /// matching entry whose value is empty counts as unknown.
        /// </summary>
        public static bool IsKnownSecurityGroup(string id, Dictionary<string, string> knownSecurityGroups)
        {
            return KnownGroupNameForAssociation(id, knownSecurityGroups) != string.Empty;
        }

        /// <summary>
        /// Returns the value of the first key that id starts with, in the dictionary's enumeration
        /// order. It returns an empty string when nothing matches or the dictionary is null.
        /// Example: keys 'abc' and 'ab' both match 'abc-1', and whichever is enumerated first wins.
        /// </summary>
        public static string KnownGroupNameForAssociation(string id, Dictionary<string, string> knownSecurityGroups)
        {
            if (null != knownSecurityGroups)
            {
                foreach (KeyValuePair<string, string> group in knownSecurityGroups)
                {
                    if (id.StartsWith(group.Key))
                    {
                        return group.Value;
                    }
                }
            }
            return String.Empty;
        }
    }
}
