/*
 * Three-state Azure AD awareness flag; Unknown is the first member, so it is the enum's default
 * value.
 */
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration
{
    [DataContract]
    public enum AzureAdAwareness
    {
        [DataMember(Name = "unknown")]
        Unknown,

        [DataMember(Name = "azureADAware")]
        AzureADAware,

        [DataMember(Name = "notAwareOfAzureAD")]
        NotAwareOfAzureAD
    }
}
