/*
 * Single-method abstraction for sending an HTTP request and receiving its response synchronously.
 */
using System.Net.Http;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.Other
{
    public interface IHttpHandler
    {
        HttpResponseMessage Send(HttpRequestMessage request);
    }
}
