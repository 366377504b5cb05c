/*
 * Declares the Graph client contract: the base adaptor plus a directory object lookup by id, whose
 * three flags all default to false.
 */
using Mfiles.SharePoint.Connector.Online.Adaptors.AzureAD;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using System.Net.Http;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    public interface IGraphClient : IGraphClientAdaptor
    {
        DirectoryObjectData SearchDirectoryObjectFromAzureAD(string id, bool includeOwners = false, bool includeMembers = false, bool skipCache = false);
    }
}
