/*
 * Describes a change to one file, identified by its web GUID and file GUID, which the object
 * identifier joins as "webId:fileId".
 */
using System;
using Microsoft.SharePoint.Client;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public class FileChange : Change
    {
        public Guid UniqueId { get; }

        public override string ObjectIdentifier => WebId.ToString() + ":" + UniqueId.ToString();
        
        public FileChange(string changeToken, DateTime changeTime, Guid webId, Guid fileId, ChangeType changeType) 
            : base(changeToken, changeTime, webId, changeType)
        {
            UniqueId = fileId;
        }
    }
}
