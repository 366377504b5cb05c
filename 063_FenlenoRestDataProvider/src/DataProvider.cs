/*
 * Reads, inserts, updates and deletes records through a configured REST service, and derived
 * classes supply only ParseItems, which turns transformed response text into JSON objects. Every
 * HTTP call goes through InvokeHttpRequest, which builds the URL, picks a verb helper and ends in
 * ExecuteRequest on the one HttpClient made in the constructor. SetHeaders rebuilds headers for
 * each request: the configured headers, an API key header and, when OAuth2 is configured, an
 * access token. That token comes from a chain that tries memory, then vault storage, then a
 * refresh-token grant, then a direct grant. A 401 or 403 reply clears the tokens. Reads fan out
 * over all resolved read URLs in parallel, each done in one call or page by page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Fenleno.RestDataProvider.Credentials;
using Fenleno.RestDataProvider.DataTransformations;
using Fenleno.RestDataProvider.Exceptions;
using Vault = MFilesAPI.Vault;

namespace Fenleno.RestDataProvider
{
    public abstract class DataProvider : IDataProvider, IDisposable
    {
        #region Parse
        /// <summary>
        /// Receives the strings produced by the configured data transformation for one response or
        /// one page, and must return one JObject per record. An empty or null result on a paginated
        /// read ends pagination.
        /// </summary>
        protected abstract IEnumerable<JObject> ParseItems(IEnumerable<string> items);
        #endregion

        #region OAuth2
        /// <summary>
        /// Builds the access token header value. With a prefix such as Bearer the result is "Bearer
        /// &lt;token&gt;"; without a prefix it is the bare token. Each call runs the full token
        /// lookup, so it may send a token request. A failed lookup yields the prefix followed by a
        /// space, or null when there is no prefix.
        /// </summary>
        private string GetAccessTokenHeaderValue()
        {
            if (!string.IsNullOrWhiteSpace(OAuth2Credentials?.AccessTokenHeaderPrefix))
                return $"{OAuth2Credentials.AccessTokenHeaderPrefix} {GetOrCreateOAuthAccessToken()}";

            return GetOrCreateOAuthAccessToken();
        }
        /// <summary>
        /// Looks for a token in order of cost: a still-valid token in memory, tokens loaded from
        /// vault storage, a refresh-token grant when refresh tokens are enabled, and finally a
        /// direct grant. Tokens from either grant are written back to storage only when
        /// SetTokensFromResponse accepts the response. Returns null when the direct grant yields
        /// nothing.
        /// </summary>
        private string GetOrCreateOAuthAccessToken()
        {
            if (TryGetValidAccessTokenFromMemory(out var inMemoryAccessToken))
                return inMemoryAccessToken;

            // Get access token from storage, if any
            var tokensFromStorage = OAuth2Credentials?.GetTokensFromStorage(Vault);
            // Storage is consulted only after memory misses. Its tokens replace the in-memory ones
            // before the second check, so a token persisted earlier can be reused without a
            // network call.
            if (tokensFromStorage != null)
                OAuth2Credentials?.SetTokensFromStorage(tokensFromStorage);

            // Check again after loading tokens from storage
            if (TryGetValidAccessTokenFromMemory(out var updateInMemoryAccessToken))
                return updateInMemoryAccessToken;


            // If we are using refresh tokens and one is set up, try get
            // an access token using it
            if (OAuth2Credentials?.UseRefreshTokens == true)
            {
                // A blank refresh token returns null here without sending a request. Any failure
                // on this path falls through to the direct grant below.
                var accessToken = GetNewAccessTokenFromServiceUsingRefreshToken(OAuth2Credentials.RefreshToken);
                if (accessToken != null)
                {
                    if (OAuth2Credentials?.SetTokensFromResponse(accessToken) == true)
                    {
                        OAuth2Credentials?.StoreAccessTokenToNvs(Vault);
                        return OAuth2Credentials?.AccessToken;
                    }
                }
            }

            // Reached when no usable token was found or the refresh path failed. If
            // SetTokensFromResponse rejects the response, whatever AccessToken the credentials
            // already held is returned.
            var newToken = GetNewAccessTokenFromServiceDirectly();
            if (newToken == null) return null;

            if (OAuth2Credentials?.SetTokensFromResponse(newToken) == true)
                OAuth2Credentials?.StoreAccessTokenToNvs(Vault);

            return OAuth2Credentials?.AccessToken;
        }
        /// <summary>
        /// A token counts as usable only when it is non-blank and HasAccessTokenExpired reports
        /// false. The out value stays null on every false return.
        /// </summary>
        private bool TryGetValidAccessTokenFromMemory(out string accessToken)
        {
            accessToken = null;
            if (string.IsNullOrWhiteSpace(OAuth2Credentials?.AccessToken) || OAuth2Credentials.HasAccessTokenExpired())
                return false;

            accessToken = OAuth2Credentials.AccessToken;
            return true;
        }
        /// <summary>
        /// Any exception, including malformed JSON, is logged and turned into null, which lets the
        /// caller fall back to a direct grant.
        /// </summary>
        private JObject GetNewAccessTokenFromServiceUsingRefreshToken(string refreshToken)
        {
            if (string.IsNullOrWhiteSpace(refreshToken))
                return null;

            try
            {
                Log?.Debug("Fetching new access token using existing refresh token.");

                var request = ConstructRefreshTokenRequest(refreshToken);
                return GetNewAccessTokenFromService(request);
            }
            catch (Exception ex)
            {
                Log?.Warning(ex, "Could not parse access token from service response.");
                return null;
            }
        }
        /// <summary>
        /// Handles errors the same way as the refresh path: an exception becomes a logged warning
        /// and a null result, which GetOrCreateOAuthAccessToken returns as is.
        /// </summary>
        private JObject GetNewAccessTokenFromServiceDirectly()
        {
            try
            {
                Log?.Debug("Fetching new access token directly.");

                var request = ConstructAccessTokenRequest();
                return GetNewAccessTokenFromService(request);
            }
            catch (Exception ex)
            {
                Log?.Warning(ex, "Could not parse access token from service response.");
                return null;
            }
        }
        /// <summary>
        /// Returns null for a missing request, a transport failure or a non-success status.
        /// Otherwise it parses the whole response body as one JSON object.
        /// </summary>
        private JObject GetNewAccessTokenFromService(HttpRequestMessage authRequest)
        {
            if (authRequest == null)
            {
                Log?.Debug("Access token has not been acquired. Access token request has not been constructed properly.");
                return null;
            }

            var response = TryExecuteAccessTokenRequest(authRequest, out var isSuccessStatusCode);
            if (response == null || !isSuccessStatusCode)
            {
                Log?.Debug("Access token has not been acquired. Access token request did not return successful response.");
                return null;
            }

            // DateParseHandling.None keeps date-like strings in the token response as plain
            // strings, so Json.NET does not turn them into dates.
            using (var jsonReader = new JsonTextReader(new StringReader(response)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(jsonReader);
        }

        /// <summary>
        /// Builds a form-encoded refresh_token grant for the authorization endpoint. Client
        /// credentials go into the body or a Basic header according to SendCredentialsAs; any other
        /// setting sends no credentials.
        /// </summary>
        private HttpRequestMessage ConstructRefreshTokenRequest(string refreshToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, OAuth2Credentials?.AuthorizationEndpoint);

            var body = new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken },
            };

            switch (OAuth2Credentials?.SendCredentialsAs)
            {
                case OAuth2Credentials.CredentialsLocation.RequestBody:
                    AddAuthToAccessTokenRequestBody(body);
                    break;
                case OAuth2Credentials.CredentialsLocation.BasicAuthHeader:
                    AddAuthToAccessTokenRequestHeader(request);
                    break;
            }

            request.Content = new FormUrlEncodedContent(body);

            return request;
        }

        /// <summary>
        /// Builds the direct grant. grant_type and scope are included only when configured, so the
        /// form body can be empty. Credentials are placed as in ConstructRefreshTokenRequest.
        /// </summary>
        private HttpRequestMessage ConstructAccessTokenRequest()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, OAuth2Credentials?.AuthorizationEndpoint);

            var body = new Dictionary<string, string>();

            if (!string.IsNullOrWhiteSpace(OAuth2Credentials?.GrantType))
                body.Add("grant_type", OAuth2Credentials?.GrantType);

            if (!string.IsNullOrWhiteSpace(OAuth2Credentials?.Scope))
                body.Add("scope", OAuth2Credentials?.Scope);

            switch (OAuth2Credentials?.SendCredentialsAs)
            {
                case OAuth2Credentials.CredentialsLocation.RequestBody:
                    AddAuthToAccessTokenRequestBody(body);
                    break;
                case OAuth2Credentials.CredentialsLocation.BasicAuthHeader:
                    AddAuthToAccessTokenRequestHeader(request);
                    break;
            }

            request.Content = new FormUrlEncodedContent(body);

            return request;
        }
        /// <summary>
        /// Username and password take precedence over client id and secret. If neither pair is
        /// complete, no Authorization header is added. For example, client id abc and secret xyz
        /// give Basic followed by the Base64 of abc:xyz.
        /// </summary>
        private void AddAuthToAccessTokenRequestHeader(HttpRequestMessage request)
        {
            string basicCredentialsToken = null;
            if (!string.IsNullOrWhiteSpace(OAuth2Credentials?.Username) && !string.IsNullOrWhiteSpace(OAuth2Credentials?.Password))
                basicCredentialsToken = Helpers.Base64Encode($"{OAuth2Credentials.Username}:{OAuth2Credentials.Password}");
            else if (!string.IsNullOrWhiteSpace(OAuth2Credentials?.ClientId) && !string.IsNullOrWhiteSpace(OAuth2Credentials?.ClientSecret))
                basicCredentialsToken = Helpers.Base64Encode($"{OAuth2Credentials.ClientId}:{OAuth2Credentials.ClientSecret}");

            if (!string.IsNullOrWhiteSpace(basicCredentialsToken))
                request?.Headers?.TryAddWithoutValidation("Authorization", $"Basic {basicCredentialsToken}");
        }
        /// <summary>
        /// Adds each non-blank credential field on its own, so the body can carry client id and
        /// secret, username and password, or any mix of them.
        /// </summary>
        private void AddAuthToAccessTokenRequestBody(IDictionary<string, string> body)
        {
            if (!string.IsNullOrWhiteSpace(OAuth2Credentials?.ClientId) && body != null)
                body.Add("client_id", OAuth2Credentials.ClientId);

            if (!string.IsNullOrWhiteSpace(OAuth2Credentials?.ClientSecret) && body != null)
                body.Add("client_secret", OAuth2Credentials.ClientSecret);

            if (!string.IsNullOrWhiteSpace(OAuth2Credentials?.Username) && body != null)
                body.Add("username", OAuth2Credentials.Username);

            if (!string.IsNullOrWhiteSpace(OAuth2Credentials?.Password) && body != null)
                body.Add("password", OAuth2Credentials.Password);
        }

        /// <summary>
        /// Turns any exception from sending or reading into a logged warning, a null body and a
        /// false success flag.
        /// </summary>
        private string TryExecuteAccessTokenRequest(HttpRequestMessage request, out bool isSuccessStatusCode)
        {
            try
            {
                return ExecuteAccessTokenRequest(request, out isSuccessStatusCode);
            }
            catch (Exception ex)
            {
                Log?.Warning(ex, "Error executing OAuth authorization HTTP {HttpMethod} request {HttpRequestUrl}", request?.Method, request?.RequestUri);
                isSuccessStatusCode = false;
                return null;
            }
        }
        /// <summary>
        /// Sends on the shared Client but never calls SetHeaders, so fetching a token cannot
        /// recurse back into the token lookup. The method blocks on both the async send and the
        /// read.
        /// </summary>
        private string ExecuteAccessTokenRequest(HttpRequestMessage request, out bool isSuccessStatusCode)
        {
            Log?.Debug("Executing OAuth authorization HTTP {HttpMethod} request {HttpRequestUrl}", request?.Method, request?.RequestUri);

            var response = Client?.SendAsync(request)?.ConfigureAwait(false).GetAwaiter().GetResult();
            // The body is read whatever the status, so a failing reply can be logged in full.
            isSuccessStatusCode = response?.IsSuccessStatusCode == true;

            var responseStr = response?.Content?.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();

            if (isSuccessStatusCode)
                Log?.Debug("OAuth authorization HTTP {HttpMethod} request {HttpRequestUrl} returned status code {HttpStatusCode}", request?.Method, request?.RequestUri, response?.StatusCode);
            else
                Log?.Warning("OAuth authorization HTTP {HttpMethod} request {HttpRequestUrl} returned status code {HttpStatusCode} and response {HttpResponse}", request?.Method, request?.RequestUri, response?.StatusCode, responseStr);

            return responseStr;
        }
        #endregion

        #region Properties
        public ILogger Log { get; }
        public Vault Vault { get; }
        /// <summary>
        /// Created once in the constructor and shared by all requests, including token requests and
        /// the parallel reads in GetAll. Released by Dispose(true).
        /// </summary>
        protected HttpClient Client { get; }
        public DataFormat DataFormat { get; }
        /// <summary>
        /// Null means reading is unsupported, and GetAll then throws NotSupportedException.
        /// </summary>
        public DataProviderEndpoints ReadEndpoints { get; }
        /// <summary>
        /// A null Insert or Delete endpoint makes that call throw NotSupportedException. A null
        /// Update endpoint or a blank update URL makes Update return without doing anything.
        /// </summary>
        public DataProviderEndpoint InsertEndpoint { get; }
        public DataProviderEndpoint UpdateEndpoint { get; }
        public DataProviderEndpoint DeleteEndpoint { get; }
        /// <summary>
        /// When true, ConstructUrl strips trailing slashes from the base URL before appending the
        /// query string.
        /// </summary>
        public bool UrlRemoveTrailingSlash { get; set; }
        public ApiKeyCredentials ApiKeyCredentials { get; set; }
        public OAuth2Credentials OAuth2Credentials { get; set; }
        public DatProviderXmlFormatSettings XmlFormatSettings { get; set; }
        #endregion

        #region Ctor
        /// <summary>
        /// Stores the configuration and builds the client pipeline: an HttpClientHandler carrying
        /// the optional basic credentials, wrapped by a TimeoutHandler. A non-null host list
        /// installs the certificate callback.
        /// </summary>
        protected DataProvider(ILogger logger, Vault vault, DataFormat dataFormat, DatProviderXmlFormatSettings xmlFormatSettings, DataProviderEndpoints readEndpoints, DataProviderEndpoint insertEndpoint = null, DataProviderEndpoint updateEndpoint = null, DataProviderEndpoint deleteEndpoint = null, ICredentials basicCredentials = null, ApiKeyCredentials apiKeyCredentials = null, OAuth2Credentials oAuth2Credentials = null, IEnumerable<string> trustedHosts = null, bool urlRemoveTrailingSlash = true)
        {
            Log = logger;
            Vault = vault;
            DataFormat = dataFormat;
            XmlFormatSettings = xmlFormatSettings;
            ReadEndpoints = readEndpoints;
            InsertEndpoint = insertEndpoint;
            UpdateEndpoint = updateEndpoint;
            DeleteEndpoint = deleteEndpoint;
            ApiKeyCredentials = apiKeyCredentials;
            OAuth2Credentials = oAuth2Credentials;
            UrlRemoveTrailingSlash = urlRemoveTrailingSlash;

            var innerHandler = new HttpClientHandler { Credentials = basicCredentials };
            var timeoutHandler = new TimeoutHandler { InnerHandler = innerHandler };
            // The client's own timeout is switched off, so no client-wide limit cuts requests
            // short. SetTimeout places per-request timeout values in the request properties
            // instead.
            Client = new HttpClient(timeoutHandler) { Timeout = Timeout.InfiniteTimeSpan };

            if (trustedHosts != null)
                EnableTrustedHosts(trustedHosts);
        }

        /// <summary>
        /// Installs a process-wide certificate validation callback on ServicePointManager,
        /// replacing any earlier one. It accepts certificates without policy errors. Otherwise it
        /// accepts only when the sender is an HttpWebRequest whose host is in the list. A null list
        /// becomes empty, so then only error-free certificates pass.
        /// </summary>
        public void EnableTrustedHosts(IEnumerable<string> hosts)
        {
            var trustedHosts = hosts?.ToList();
            if (trustedHosts == null) trustedHosts = new List<string>();
            Log?.Debug("Trusted hosts: {TrustedHosts}", trustedHosts);

            // Enable usage of specified hosts despite untrusted SSL certificates
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => {
                if (errors == SslPolicyErrors.None)
                    return true;

                var request = sender as HttpWebRequest;
                return request != null && trustedHosts.Contains(request.RequestUri.Host);
            };
        }
        #endregion

        #region GetAll
        /// <summary>
        /// Turns any exception into a logged warning, a null result and false. This covers
        /// NotSupportedException when there are no read endpoints and aggregated failures from the
        /// parallel reads.
        /// </summary>
        public bool TryGetAll(out IEnumerable<ResponseData> items)
        {
            try
            {
                items = GetAll();
                return true;
            }
            catch (Exception ex)
            {
                items = null;
                Log?.Warning(ex, "Error getting items from {Urls}.", ReadEndpoints?.Urls ?? new string[0]);
                return false;
            }
        }
        /// <summary>
        /// Reads every resolved URL in parallel and gathers the records in a ConcurrentBag, so the
        /// result order follows neither URL order nor response order. Each record is paired with
        /// the value stored against its URL. A failure on any URL comes out of Parallel.ForEach as
        /// an AggregateException, and nothing is returned.
        /// </summary>
        public IEnumerable<ResponseData> GetAll()
        {
            if (ReadEndpoints == null)
                throw new NotSupportedException("Read is not supported.");

            var readList = new ConcurrentBag<ResponseData>();
            Parallel.ForEach(ReadEndpoints.ResolvedUrls, readEndpointKvp => {
                Log?.Debug("Getting data from {ReadEndpoint}", readEndpointKvp.Key);

                // The list is built inside the worker. This forces the lazy non-paginated iterator
                // to send its request, and throw any fetch error, right here.
                List<JObject> items;
                // The choice between one call and page-by-page reads depends only on whether a
                // pagination parameter exists. A null result from either path counts as zero
                // items.
                if (!ReadEndpoints.PaginationUrlQueryParameter.HasValue)
                    items = GetAllNonPaginated(readEndpointKvp.Key, DataFormat, ReadEndpoints.DataTransformation, ReadEndpoints.DataTransformationExpression)?.ToList() ?? new List<JObject>();
                else
                    items = GetAllPaginated(readEndpointKvp.Key)?.ToList() ?? new List<JObject>();

                Log?.Information("Got {ItemsCnt} items from {ReadEndpoint}", items.Count, readEndpointKvp.Key);

                foreach (var responseData in items.Select(item => new ResponseData(item, readEndpointKvp.Value)))
                    readList.Add(responseData);
            });

            return readList;
        }
        /// <summary>
        /// Sends the item to the insert endpoint and returns the new id, taken from the response
        /// through the endpoint's data transformation. A non-success status returns null instead of
        /// throwing.
        /// </summary>
        public string Insert(JObject item)
        {
            if (InsertEndpoint == null)
                throw new NotSupportedException("Insert is not supported.");

            // This URL is used only for logging. InvokeHttpRequest builds the same URL again from
            // the raw endpoint URL and its query parameters.
            var insertEndpointUrl = ConstructUrl(InsertEndpoint.Url, InsertEndpoint.UrlQueryParameters, UrlRemoveTrailingSlash);
            Log?.Debug("Inserting data to service at {InsertEndpoint}", insertEndpointUrl);

            var bodyType = DataFormatFactory.GetBodyType(DataFormat, InsertEndpoint.HttpMethod);
            var body = DataFormatFactory.GetBodyString(DataFormat, item, XmlFormatSettings?.InsertRootNode);
            var (requestResponse, isSuccessStatusCode, _) = InvokeHttpRequest(InsertEndpoint.HttpMethod, InsertEndpoint.Url, InsertEndpoint.UrlQueryParameters, InsertEndpoint.Headers, bodyType, body);

            if (!isSuccessStatusCode)
            {
                Log?.Warning("Error inserting item to service at {InsertEndpoint}", insertEndpointUrl);
                return null;
            }

            // Construct transformation for returned item id
            var insertedItemIdTransformation = DataFormatFactory.GetDataTransformation(DataFormat, InsertEndpoint.DataTransformation, InsertEndpoint.DataTransformationExpression);
            Log?.Debug("Using {DataTransformation} data transformation to get inserted item id from {InsertEndpoint}", insertedItemIdTransformation?.GetType().Name, insertEndpointUrl);

            // Execute returned item id transformation
            var insertedItemId = insertedItemIdTransformation?.Transform(requestResponse)?.FirstOrDefault();

            Log?.Information("Inserted item {ItemId} to service at {InsertEndpoint}", insertedItemId, insertEndpointUrl);
            return insertedItemId;
        }
        /// <summary>
        /// The item id is appended as a path segment after trailing slashes are trimmed; for
        /// example, items/ with id 42 becomes items/42, before query parameters are added. A
        /// failure is only logged: nothing is thrown or returned.
        /// </summary>
        public void Delete(string itemId)
        {
            if (DeleteEndpoint == null)
                throw new NotSupportedException("Delete is not supported.");

            var deleteEndpointUrl = ConstructUrl($"{DeleteEndpoint.Url.TrimEnd('/')}/{itemId}", DeleteEndpoint.UrlQueryParameters, UrlRemoveTrailingSlash);
            Log?.Debug("Deleting data from {DeleteEndpoint}", deleteEndpointUrl);
            // The query parameters are already in the URL, so null is passed and InvokeHttpRequest
            // only applies trailing-slash trimming again.
            var (_, isSuccessStatusCode, _) = InvokeHttpRequest(DeleteEndpoint.HttpMethod, deleteEndpointUrl, null, DeleteEndpoint.Headers);

            if(isSuccessStatusCode)
                Log?.Information("Deleted item {ItemId} at {DeleteEndpoint}", itemId, deleteEndpointUrl);
            else
                Log?.Information("Error deleting item {ItemId} at {DeleteEndpoint}", itemId, deleteEndpointUrl);
        }
        /// <summary>
        /// The URL is built as in Delete and the body as in Insert, using the update root node for
        /// XML.
        /// </summary>
        public void Update(string itemId, JObject item)
        {
            if (UpdateEndpoint == null || string.IsNullOrEmpty(UpdateEndpoint?.Url))
                return;

            var updateEndpointUrl = ConstructUrl($"{UpdateEndpoint.Url.TrimEnd('/')}/{itemId}", UpdateEndpoint.UrlQueryParameters, UrlRemoveTrailingSlash);
            Log?.Debug("Updating data at {UpdateEndpoint}", updateEndpointUrl);

            var bodyType = DataFormatFactory.GetBodyType(DataFormat, UpdateEndpoint.HttpMethod);
            var body = DataFormatFactory.GetBodyString(DataFormat, item, XmlFormatSettings?.UpdateRootNode);
            var (_, isSuccessStatusCode, _) = InvokeHttpRequest(UpdateEndpoint.HttpMethod, updateEndpointUrl, null, UpdateEndpoint.Headers, bodyType, body);

            if(isSuccessStatusCode)
                Log?.Information("Updated item {ItemId} at {InsertEndpoint}", itemId, updateEndpointUrl);
            else
                Log?.Warning("Error updating item {ItemId} at {InsertEndpoint}", itemId, updateEndpointUrl);
        }
        #endregion

        #region Private
        /// <summary>
        /// Sends one request and yields the parsed records lazily, so nothing runs until the
        /// sequence is enumerated. A non-success status throws FetchingResourcesException rather
        /// than returning partial data.
        /// </summary>
        private IEnumerable<JObject> GetAllNonPaginated(string url, DataFormat dataFormat, bool transformData, string transformDataExpression)
        {
            var bodyType = DataFormatFactory.GetBodyType(DataFormat, ReadEndpoints.HttpMethod);
            var (response, isSuccessStatusCode, statusCode) = InvokeHttpRequest(ReadEndpoints.HttpMethod, url, ReadEndpoints.UrlQueryParameters, ReadEndpoints.Headers, bodyType, ReadEndpoints.Body);

            if(!isSuccessStatusCode)
                throw new FetchingResourcesException($"Data fetch failed. Status code is {statusCode}. See logs for more details");

            var transformation = DataFormatFactory.GetDataTransformation(dataFormat, transformData, transformDataExpression);
            if(transformData)
                Log?.Verbose("Using transformation {Transformation} to transform response {Response}", transformDataExpression, response);
            
            // The transformation turns the raw response into record strings, and ParseItems turns
            // those strings into objects.
            var items = ParseItems(transformation.Transform(response));
            foreach (var item in items)
                yield return item;
        }
        /// <summary>
        /// Reads page by page by rewriting one query parameter, whose configured value is the first
        /// page number, and collects each page's records. Paging ends after the page equal to
        /// PaginationMaxValue or at the first page with no records. For example, start value 1 and
        /// max 3 send requests with the page parameter set to 1, 2 and 3, and stop after page 2 if
        /// page 2 is empty.
        /// </summary>
        private IEnumerable<JObject> GetAllPaginated(string url)
        {
            if (!ReadEndpoints.PaginationUrlQueryParameter.HasValue)
                return null;

            // Construct a query parameters dictionary from provided query parameters
            var queryParams = new Dictionary<string, string>();
            // The configured query parameters are copied into a dictionary. The pagination key
            // overwrites its starting value on each page, and the other parameters are sent
            // unchanged. For duplicate keys the last value wins.
            var existingQueryParams = ReadEndpoints.UrlQueryParameters?.ToList() ?? new List<KeyValuePair<string, string>>();
            foreach (var queryParam in existingQueryParams)
                queryParams[queryParam.Key] = queryParam.Value;

            // If pagination query parameter is not set or pagination query parameter value is not numeric do not do pagination
            if (ReadEndpoints.PaginationUrlQueryParameter == null || !int.TryParse(ReadEndpoints.PaginationUrlQueryParameter?.Value, out var pageNum))
                return null;

            // Set maximum number of pages if provided
            var maxPages = ReadEndpoints?.PaginationMaxValue;

            // Records from all pages collect here and are returned together; a thrown error
            // discards them.
            var items = new List<JObject>();
            // Loop from first page to the last page, stopping early once a page returns no items
            for (; pageNum <= maxPages; pageNum++)
            {
                // Populate existing dictionary with pagination query to get another page
                queryParams[ReadEndpoints.PaginationUrlQueryParameter.Value.Key] = pageNum.ToString();

                // Get data
                var bodyType = DataFormatFactory.GetBodyType(DataFormat, ReadEndpoints.HttpMethod);
                var (response, isSuccessStatusCode, statusCode) = InvokeHttpRequest(ReadEndpoints.HttpMethod, url, queryParams, ReadEndpoints.Headers, bodyType, ReadEndpoints.Body);

                if (!isSuccessStatusCode)
                {
                    // With continue-on-error, a failed page is skipped and the next page number is
                    // tried. Without it, the whole read fails.
                    if (ReadEndpoints.PaginationContinueOnError)
                    {
                        Log?.Warning("Encountered HTTP status code {HttpStatusCode}. Response on Page {PageNum} is {HttpResponse}. Continuing pagination...", statusCode, pageNum, response);
                        continue;
                    }

                    Log?.Warning("Encountered HTTP status code {HttpStatusCode}. Response on Page {PageNum} is {HttpResponse}. Stopping pagination.", statusCode, pageNum, response);
                    throw new FetchingResourcesException($"Data fetch failed. Status code is {statusCode}. See logs for more details");
                }

                // Parse the data
                var dataTransformation = DataFormatFactory.GetDataTransformation(DataFormat, ReadEndpoints.DataTransformation, ReadEndpoints.DataTransformationExpression);
                var pageItems = ParseItems(dataTransformation.Transform(response))?.ToList();

                // An empty page is taken as the end of the data.
                if (pageItems == null || !pageItems.Any())
                    break;

                items.AddRange(pageItems);
            }

            // Return parsed data
            return items;
        }

        /// <summary>
        /// Checks the method and URL, builds the full URL and calls the helper for GET, POST, PUT
        /// or DELETE. The method string is matched exactly and is case-sensitive. Any other value
        /// returns a null body, false and no status code without sending anything. Every caller in
        /// this class leaves out requestTimeout, so the timeout passed on is null.
        /// </summary>
        private (string response, bool isSuccessStatusCode, HttpStatusCode? statusCode) InvokeHttpRequest(
            string method, string baseUrl, 
            IEnumerable<KeyValuePair<string, string>> queryParams = null, 
            IEnumerable<KeyValuePair<string, string>> headers = null, 
            BodyType bodyType = BodyType.None, string body = null, 
            double? requestTimeout = null)
        {
            if (method == null)
                throw new ArgumentNullException(nameof(method), "Endpoint HTTP method not configured");

            if (baseUrl == null)
                throw new ArgumentNullException(nameof(baseUrl), "Endpoint URL not configured");

            var url = ConstructUrl(baseUrl, queryParams, UrlRemoveTrailingSlash);

            bool isSuccessStatusCode;
            HttpStatusCode? statusCode;
            switch (method)
            {
                case "GET":
                    return (Get(Client, url, headers, requestTimeout, out isSuccessStatusCode, out statusCode), isSuccessStatusCode, statusCode);
                case "POST":
                    return (Post(Client, url, headers, bodyType, body, requestTimeout, out isSuccessStatusCode, out statusCode), isSuccessStatusCode, statusCode);
                case "PUT":
                    return (Put(Client, url, headers, bodyType, body, requestTimeout, out isSuccessStatusCode, out statusCode), isSuccessStatusCode, statusCode);
                case "DELETE":
                    return (Delete(Client, url, headers, requestTimeout, out isSuccessStatusCode, out statusCode), isSuccessStatusCode, statusCode);
            }

            return (null, false, null);
        }
        /// <summary>
        /// Drops pairs with a null key or value, escapes the rest and joins them after a question
        /// mark. For example, base api/items/ with q=a b and p=null gives api/items?q=a%20b when
        /// trimming is on, and api/items/?q=a%20b when it is off.
        /// </summary>
        private static string ConstructUrl(string baseUrl, IEnumerable<KeyValuePair<string, string>> queryParams, bool removeTrailingSlash = true)
        {
            // Remove null values from query parameters list
            queryParams = queryParams?.Where(p => p.Key != null && p.Value != null);

            var queryParamsLst = queryParams?.ToList();
            if (queryParamsLst == null) queryParamsLst = new List<KeyValuePair<string, string>>();

            // Construct a query string from the query parameters
            var queryStr = queryParamsLst.Any() ? "?" + string.Join("&", queryParamsLst.Select(param => Uri.EscapeDataString(param.Key) + "=" + Uri.EscapeDataString(param.Value))) : string.Empty;

            // Construct and return the URL
            if (!removeTrailingSlash)
                return baseUrl + queryStr;

            return baseUrl.TrimEnd('/') + queryStr;
        }
        /// <summary>
        /// Builds a GET with no body. Headers and the token come from SetHeaders.
        /// </summary>
        private string Get(HttpClient client, string url, IEnumerable<KeyValuePair<string, string>> headers, double? timeoutSeconds, out bool isSuccessStatusCode, out HttpStatusCode? statusCode)
        {
            // Construct request
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            SetHeaders(request, headers);
            SetTimeout(request, timeoutSeconds == null ? (TimeSpan?)null : TimeSpan.FromSeconds(timeoutSeconds.Value));

            // Execute request and return response
            return ExecuteRequest(client, request, out isSuccessStatusCode, out statusCode);
        }
        /// <summary>
        /// Works like Get but uses the DELETE verb, and sends no body.
        /// </summary>
        private string Delete(HttpClient client, string url, IEnumerable<KeyValuePair<string, string>> headers, double? timeoutSeconds, out bool isSuccessStatusCode, out HttpStatusCode? statusCode)
        {
            // Construct request
            var request = new HttpRequestMessage(HttpMethod.Delete, url);
            SetHeaders(request, headers);
            SetTimeout(request, timeoutSeconds == null ? (TimeSpan?)null : TimeSpan.FromSeconds(timeoutSeconds.Value));

            // Execute request and return response
            return ExecuteRequest(client, request, out isSuccessStatusCode, out statusCode);
        }
        /// <summary>
        /// The Content-Type header is looked up without regard to case or surrounding spaces and is
        /// passed to SetBody. Request headers do not accept content headers, so SetBody is where
        /// that value reaches the request.
        /// </summary>
        private string Post(HttpClient client, string url, IEnumerable<KeyValuePair<string, string>> headers, BodyType bodyType, string body, double? timeoutSeconds, out bool isSuccessStatusCode, out HttpStatusCode? statusCode)
        {
            // Construct request
            var headersLst = headers?.ToList() ?? new List<KeyValuePair<string, string>>();
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            SetHeaders(request, headersLst);
            SetTimeout(request, timeoutSeconds == null ? (TimeSpan?)null : TimeSpan.FromSeconds(timeoutSeconds.Value));
            request.Content = SetBody(request, bodyType, body, headersLst.FirstOrDefault(h => h.Key?.ToLower().Trim() == "content-type").Value);

            // Execute request and return response
            return ExecuteRequest(client, request, out isSuccessStatusCode, out statusCode);
        }
        /// <summary>
        /// Identical to Post except for the PUT verb.
        /// </summary>
        private string Put(HttpClient client, string url, IEnumerable<KeyValuePair<string, string>> headers, BodyType bodyType, string body, double? timeoutSeconds, out bool isSuccessStatusCode, out HttpStatusCode? statusCode)
        {
            // Construct request
            var headersLst = headers?.ToList() ?? new List<KeyValuePair<string, string>>();
            var request = new HttpRequestMessage(HttpMethod.Put, url);
            SetHeaders(request, headersLst);
            SetTimeout(request, timeoutSeconds == null ? (TimeSpan?)null : TimeSpan.FromSeconds(timeoutSeconds.Value));
            request.Content = SetBody(request, bodyType, body, headersLst.FirstOrDefault(h => h.Key?.ToLower().Trim() == "content-type").Value);

            // Execute request and return response
            return ExecuteRequest(client, request, out isSuccessStatusCode, out statusCode);
        }
        /// <summary>
        /// Starts from cleared headers, then adds the configured headers, the API key header and
        /// the OAuth2 access token header, in that order. TryAddWithoutValidation skips names the
        /// collection rejects instead of throwing. The OAuth2 step runs the token lookup for every
        /// request, so it may send a token request first.
        /// </summary>
        private void SetHeaders(HttpRequestMessage request, IEnumerable<KeyValuePair<string, string>> headers)
        {
            if (request?.Headers == null)
                return;

            request.Headers.Clear();
            foreach(var header in headers ?? new KeyValuePair<string, string>[0])
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);

            if(ApiKeyCredentials != null)
                request.Headers.TryAddWithoutValidation(ApiKeyCredentials.HeaderName, ApiKeyCredentials.HeaderValue);

            if(OAuth2Credentials != null)
                request.Headers.TryAddWithoutValidation(OAuth2Credentials.AccessTokenHeader, GetAccessTokenHeaderValue());
        }
        /// <summary>
        /// Chooses content by body type: an empty string for None, form data for FormUrlEncoded,
        /// and string content for Json, Xml and Raw. Json and Xml fall back to a default media type
        /// when no Content-Type was configured; Raw sets one only if it was configured. Any
        /// failure, such as a null body, bad form JSON or an unknown type, is rethrown wrapped in
        /// NamedValueStorageException.
        /// </summary>
        private static HttpContent SetBody(HttpRequestMessage request, BodyType bodyType, string body, string contentType)
        {
            try
            {
                if (request == null)
                    return null;

                contentType = string.IsNullOrWhiteSpace(contentType) ? null : contentType;
                
                switch (bodyType)
                {
                    case BodyType.None:
                        return new StringContent(string.Empty);
                    case BodyType.FormUrlEncoded:
                        // The body must be JSON that Json.NET can read as a sequence of key and
                        // value pairs.
                        return new FormUrlEncodedContent(JsonConvert.DeserializeObject<IEnumerable<KeyValuePair<string, string>>>(body));
                    case BodyType.Json:
                        return new StringContent(body) { Headers = { ContentType = new MediaTypeHeaderValue(contentType ?? "application/json") } };
                    case BodyType.Xml:
                        return new StringContent(body) { Headers = { ContentType = new MediaTypeHeaderValue(contentType ?? "application/xml") } };
                    case BodyType.Raw:
                        var stringContent = new StringContent(body);
                        if(!string.IsNullOrWhiteSpace(contentType))
                            stringContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                        return stringContent;
                }

                throw new ArgumentOutOfRangeException(nameof(bodyType), $"Unrecognized body type '{bodyType}'.");
            }
            catch (Exception ex)
            {
                throw new NamedValueStorageException($"Error setting http request body.", ex);
            }
        }
        /// <summary>
        /// Stores the timeout, which may be null, in the request properties under RequestTimeout.
        /// </summary>
        private static void SetTimeout(HttpRequestMessage request, TimeSpan? timeout)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // properties is guaranteed to return an instance
            if (request.Properties != null)
                request.Properties["RequestTimeout"] = timeout;
        }

        /// <summary>
        /// Blocks on the send and on reading the body, and returns the body text whatever the
        /// status. A null Client yields a null body, false and no status code.
        /// </summary>
        private string ExecuteRequest(HttpClient client, HttpRequestMessage request, out bool isSuccessStatusCode, out HttpStatusCode? statusCode)
        {
            Log?.Debug("Executing HTTP {HttpMethod} request {HttpRequestUrl}", request.Method, request.RequestUri);

            var response = client?.SendAsync(request)?.ConfigureAwait(false).GetAwaiter().GetResult();
            statusCode = response?.StatusCode;
            isSuccessStatusCode = response?.IsSuccessStatusCode == true;

            var responseStr = response?.Content?.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();

            if(isSuccessStatusCode)
                Log?.Debug("HTTP {HttpMethod} request {HttpRequestUrl} returned status code {HttpStatusCode}", request?.Method, request?.RequestUri, response?.StatusCode);
            else
            {
                // On 401 or 403, ClearTokens is called before any later request builds its
                // headers.
                if (response?.StatusCode == HttpStatusCode.Unauthorized || response?.StatusCode == HttpStatusCode.Forbidden)
                    OAuth2Credentials?.ClearTokens(Vault);

                Log?.Warning("HTTP {HttpMethod} request {HttpRequestUrl} returned status code {HttpStatusCode} and response {HttpResponse}", request?.Method, request?.RequestUri, response?.StatusCode, responseStr);
            }

            return responseStr;
        }
        #endregion
        #region IDisposable
        /// <summary>
        /// Releases the HttpClient and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the HttpClient is released, and only when called from Dispose. The finalizer path
        /// does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Client?.Dispose();
        }
        #endregion
        #region Finalizer
        ~DataProvider()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }
        #endregion
    }
}
