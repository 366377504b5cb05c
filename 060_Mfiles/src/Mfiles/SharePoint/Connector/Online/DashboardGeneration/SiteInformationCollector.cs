/*
 * Counts the objects in a SharePoint Online site by calling the SharePoint REST API over an
 * HttpClient built with the Microsoft Graph client factory. The client signs requests with an
 * app-only certificate credential created from the site realm and client ID. EvaluateSiteSizeAsync
 * starts at the root web. Each web counts its visible lists and their items, then its sub-webs are
 * evaluated the same way and the totals are added together. Every request passes the caller's
 * cancellation token, and any non-success HTTP status ends the whole count with an exception.
 */
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Http;

using Microsoft.Identity.Client;
using Azure.Identity;
using Azure.Core;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations.TokenHelper;
using Mfiles.SharePoint.Connector.Online.HelperClasses;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.SharePoint.Client;

namespace Mfiles.SharePoint.Connector.Online.DashboardGeneration
{
    public class SiteInformationCollector
    {
        /// <summary>
        /// This is built once per collector and holds the authentication handler plus the
        /// User-Agent and Accept headers used on every request.
        /// </summary>
        private HttpClient httpClient;

        /// <summary>
        /// Every request URL starts from this address. A trailing slash is removed before the API
        /// path is appended.
        /// </summary>
        private string siteUrl;

        public SiteInformationCollector(string siteUrl, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, string clientId, string siteRealm)
        {
            this.siteUrl = siteUrl;

            CreateAndConfigureClient(certificate, clientId, siteRealm);
        }

        private void CreateAndConfigureClient(
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
            string clientId,
            string siteRealm)
        {
            TokenCredentialOptions options = new TokenCredentialOptions
            {
                AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
            };

            // https://learn.microsoft.com/en-us/dotnet/api/azure.identity.clientcertificatecredential?view=azure-dotnet
            ClientCertificateCredential credential =
                new ClientCertificateCredential(siteRealm, clientId, certificate, options);

            // The authentication handler list is the only middleware added. The static handler is
            // shared by every client this class creates.
            httpClient = GraphClientFactory.Create(BuildDefaultMiddlewareHandlers(credential), "v1.0", "Global", null, httpClientHandler);
            
            string userAgentInformation = Mfiles.SharePoint.Connector.Online.HelperClasses.ClientContextBuilderHelper.CreateUserAgentInformation();
            httpClient.DefaultRequestHeaders.Add("User-Agent", userAgentInformation);
            // Asking for JSON lets the responses be deserialized into the private "value"-shaped
            // classes below.
            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        }
        private static List<DelegatingHandler> BuildDefaultMiddlewareHandlers(TokenCredential tokenCredential)
        {
            List<DelegatingHandler> delegatingHandlerList = new List<DelegatingHandler>();
            CustomTokenCredentialAuthProvider authenticationProvider = new CustomTokenCredentialAuthProvider(tokenCredential);
            AuthenticationHandler authenticationHandler = new AuthenticationHandler(authenticationProvider);
            delegatingHandlerList.Add(authenticationHandler);
            return delegatingHandlerList;
        }

        /// <summary>
        /// Static field initializers run before the first instance constructor, so this handler
        /// exists by the time CreateAndConfigureClient uses it.
        /// </summary>
        private static HttpClientHandler httpClientHandler = new HttpClientHandler();


        /// <summary>
        /// Calculate the "size" - i.e. number of SharePoint objects
        /// </summary>
        public async Task<long> EvaluateSiteSizeAsync(CancellationToken cancellationToken)
        {
            // A null web URL means the root web, which EvaluateWebListsAsync does not count as an
            // object itself.
            return await this.EvaluateWebAsync(null, cancellationToken);
        }

        /// <summary>
        /// Calculate the "size" - i.e. number of SharePoint objects
        /// </summary>
        private async Task<long> EvaluateWebAsync(string serverRelatedWebUrl, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // First web lists and then sub-webs recursively
            long itemCount = await this.EvaluateWebListsAsync(serverRelatedWebUrl, cancellationToken);
            var subWebs = await this.GetWebsAsync(serverRelatedWebUrl, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            // Sub-webs with a non-empty AppInstanceId are skipped. The rest are counted
            // recursively, one after another, so the depth of the recursion follows the depth of
            // the web tree.
            foreach (var subWeb in subWebs.Where(w => w.AppInstanceId == Guid.Empty))
            {
                itemCount += await this.EvaluateWebAsync(subWeb.ServerRelativeUrl, cancellationToken);
            }

            return itemCount;
        }

        /// <summary>
        /// Calculate the "size" - i.e. number of SharePoint objects
        /// </summary>
        private async Task<long> EvaluateWebListsAsync(string serverRelatedWebUrl, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var lists = await GetListsAsync(serverRelatedWebUrl, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            // Each non-root web adds 1 for itself. For example, a root web with lists of 5 and 3
            // items gives 0+6+4=10, a sub-web with one list of 4 items gives 1+5=6, and the site
            // total is 16.
            long itemCount = 1; // count folders themselves
            if (serverRelatedWebUrl == null)
            {
                itemCount = 0;
            }

            var tasks = new List<Task<int>>();
            foreach (var list in lists)
            {
                // Get number of items in the list
                var task = this.GetListItemsCountAsync(serverRelatedWebUrl, list.Id, cancellationToken);
                tasks.Add(task);
            }

            // All lists of one web are counted in parallel. WhenAll rethrows if any count fails,
            // and that exception ends the evaluation.
            await Task.WhenAll(tasks.ToArray());
            
            foreach (var task in tasks.Where(t => !(t.IsCanceled || t.IsFaulted)))
            {
                // Each list adds its item count plus 1 for the list itself.
                itemCount += task.Result + 1;
            }

            return itemCount;
        }

        private async Task<IReadOnlyList<SPWeb>> GetWebsAsync(string serverRelatedWebUrl, CancellationToken cancellationToken)
        {
            var builder = new UriBuilder(this.siteUrl.TrimEnd('/'));
            if (!string.IsNullOrEmpty(serverRelatedWebUrl))
            {
                // ServerRelativeUrl replaces the site's path instead of being appended, because it
                // already starts at the server root.
                builder.Path = serverRelatedWebUrl;
            }

            // A port of -1 leaves the port out of the built URL.
            builder.Port = -1;
            builder.Path += "/_api/web/webs";
            builder.Query = "$select=Id,ServerRelativeUrl,AppInstanceId";
            var response = await GetDataAsync<GetWebsResponse>(builder.ToString(), cancellationToken);

            return response.Webs;
        }

        private async Task<IReadOnlyList<SPList>> GetListsAsync(string serverRelatedWebUrl, CancellationToken cancellationToken)
        {
            var builder = new UriBuilder(this.siteUrl.TrimEnd('/'));
            builder.Port = -1;
            if (!string.IsNullOrEmpty(serverRelatedWebUrl))
            {
                builder.Path = serverRelatedWebUrl;
            }

            builder.Path += "/_api/web/lists";
            // Only lists that are not hidden and have a BaseType of 1 are returned, and only the
            // selected fields are fetched.
            builder.Query = "$filter=(Hidden ne true)and(BaseType eq 1)&$select=Title,Hidden,Id,BaseType";
            var response = await GetDataAsync<GetListsResponse>(builder.ToString(), cancellationToken);

            return response.Lists;
        }

        private async Task<int> GetListItemsCountAsync(string serverRelatedWebUrl, string listId, CancellationToken cancellationToken)
        {
            var builder = new UriBuilder(this.siteUrl.TrimEnd('/'));
            builder.Port = -1;
            if (!string.IsNullOrEmpty(serverRelatedWebUrl))
            {
                builder.Path = serverRelatedWebUrl;
            }

            // The endpoint returns a single number, which GetListItemCountResponse reads from
            // "value".
            builder.Path += "/_api/web/lists(guid'" + listId + "')/ItemCount";
            var response = await GetDataAsync<GetListItemCountResponse>(builder.ToString(), cancellationToken);

            return response.ItemCount;
        }

        private async Task<TData> GetDataAsync<TData>(string url, CancellationToken cancellationToken)
            where TData : class
        {
            var message = new HttpRequestMessage(HttpMethod.Get, url);
            var response = await httpClient.SendAsync(message, cancellationToken);
            // A non-success status throws HttpRequestException. The exception propagates through
            // the recursion and faults the task that InstanceState observes.
            response.EnsureSuccessStatusCode();

            // JsonConvert returns null for an empty or "null" body, and the callers dereference
            // the result directly.
            return JsonConvert.DeserializeObject<TData>(await response.Content.ReadAsStringAsync());
        }

        #region Private Classes

        private class GetWebsResponse
        {
            [JsonProperty("value")]
            public SPWeb[] Webs { get; set; }
        }

        private class GetListsResponse
        {
            [JsonProperty("value")]
            public SPList[] Lists { get; set; }
        }

        private class SPWeb
        {
            [JsonProperty("Id")]
            public string Id { get; set; }

            [JsonProperty("ServerRelativeUrl")]
            public string ServerRelativeUrl { get; set; }

            [JsonProperty("AppInstanceId")]
            public Guid AppInstanceId { get; set; }
        }

        private class SPList
        {
            [JsonProperty("Id")]
            public string Id { get; set; }

            [JsonProperty("Hidden")]
            public bool Hidden { get; set; }

            [JsonProperty("Title")]
            public string Title { get; set; }

            [JsonProperty("BaseType")]
            public int BaseType { get; set; }

            [JsonProperty("IsApplicationList")]
            public bool IsApplicationList { get; set; }

            [JsonProperty("IsCatalog")]
            public bool IsCatalog { get; set; }

            [JsonProperty("IsPrivate")]
            public bool IsPrivate { get; set; }
        }

        private class GetListItemCountResponse
        {
            [JsonProperty("value")]
            public int ItemCount { get; set; }
        }
        #endregion
    }
}
