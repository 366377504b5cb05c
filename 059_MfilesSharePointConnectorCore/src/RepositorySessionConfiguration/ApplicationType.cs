/*
 * Selects the application type. Each member is tagged with a camel-case DataMember name and a
 * JsonConfEditor label for configuration editing.
 */
using SolviVio.Configuration;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration
{
    [DataContract]
    public enum ApplicationType
    {
        [DataMember(Name = "sharePoint")]
        [JsonConfEditor(Label = "SharePoint")]
        SharePoint,

        [DataMember(Name = "azureAd")]
        [JsonConfEditor(Label = "Azure AD")]
        AzureAd
    }
}
