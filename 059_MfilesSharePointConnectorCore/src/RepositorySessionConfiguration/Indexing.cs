/*
 * Holds the indexing setting for how many days of SharePoint change history the connector assumes
 * are available, defaulting to 60 in both the editor and code.
 */
using SolviVio.Configuration;
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration
{
    [DataContract]
    public class Indexing
    {
        [DataMember(Name = "Change Retention in Days")]
        [JsonConfEditor(Label = "Change Retention in Days", HelpText = "The maximum number of days change logs are saved in the SharePoint instance. This number should be equal to or less than the actual value on SharePoint. By default SharePoint saves changes for 60 days.", DefaultValue = 60)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public int ChangeRetention { get; set; } = 60;
    }
}
