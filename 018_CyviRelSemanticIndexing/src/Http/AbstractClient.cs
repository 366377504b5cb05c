using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.ServerBackends.Client.Http
{
    /// <summary>
    /// Provides common functionality for accessing the Aino Cloud REST API.
    /// </summary>
    public abstract class AbstractClient : IHttpClient, IDisposable
    {
        /// <summary>
        /// The connection configuration.
        /// </summary>
        private HttpClientConfiguration configuration;

        /// <summary>
        /// Tells if this object has been disposed.
        /// </summary>
        private bool disposed = false;

        /// <inheritdoc />>
        public string CloudEndpoint
        {
            get
            {
                return this.configuration.Endpoint;
            }
        }


        /// <summary>
        /// HTTP Client instance.
        /// </summary>
        protected HttpClient Client { get; private set; }

        /// <summary>
        /// Gets or sets if the configuration has invalid credentials that will not change unless reconfigured.
        /// </summary>
        protected bool InvalidCredentails { get; private set; } = false;


        /// <summary>
        /// Constructs a new REST API client.
        /// </summary>
        /// <param name="configuration">The connection configuration.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="configuration"/> is <c>null</c>.</exception>
        public AbstractClient(HttpClientConfiguration configuration)
        {
            // Configure is virtual and runs from the base constructor, so an override runs before
            // the derived constructor body has set its own fields.
            this.Configure(configuration);
        }

        /// <inheritdoc />>
        public virtual void Configure(HttpClientConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }
            if (configuration.VaultGuid == null)
            {
                throw new ArgumentNullException(nameof(configuration.VaultGuid));
            }
            if (configuration.ClientId == null)
            {
                throw new ArgumentNullException(nameof(configuration.ClientId));
            }
            if (configuration.ClientSecret == null)
            {
                throw new ArgumentNullException(nameof(configuration.ClientSecret));
            }
            if (configuration.Endpoint == null)
            {
                throw new ArgumentNullException(nameof(configuration.Endpoint));
            }
            if ((configuration.ApiKey) == null)
            {
                throw new ArgumentNullException(nameof(configuration.ApiKey));
            }

            // The settings are copied, with the header dictionary cloned, so later edits to the
            // caller's object or dictionary do not reach this client; reconfigure to apply them.
            this.configuration = new HttpClientConfiguration()
            {
                Endpoint = configuration.Endpoint,
                VaultGuid = configuration.VaultGuid,
                ClientId = configuration.ClientId,
                ClientSecret = configuration.ClientSecret,
                ApiKey = configuration.ApiKey,
                Timeout = configuration.Timeout ?? TimeSpan.FromSeconds(60),
                RequestHeaders = configuration.RequestHeaders == null
                    ? new Dictionary<string, string>()
                    : new Dictionary<string, string>(configuration.RequestHeaders),
                SerialNumber = configuration.SerialNumber,
                CloudManagementApiServerGuid = configuration.CloudManagementApiServerGuid,
                LoginRequestBodyFormat = configuration.LoginRequestBodyFormat
            };
            // A new configuration may carry corrected credentials, so the flag that blocks every
            // call after a rejected login is cleared here.
            this.InvalidCredentails = false;

            // The old client goes away together with the bearer token on its default headers, so
            // the first call after reconfiguring gets 401 and logs in again.
            this.Client?.Dispose();
            var timeoutHandler = new TimeoutHandler() { DefaultTimeout = this.configuration.Timeout.Value, InnerHandler = new HttpClientHandler() };
            // HttpClient's own timeout is turned off so that only TimeoutHandler's per-request
            // timeout applies; otherwise the shorter of the two would win.
            this.Client = new HttpClient(timeoutHandler)
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };
            InjectCustomRequestHeaders(this.Client);
        }

        /// <inheritdoc />>
        public virtual bool IsConfigured()
        {
            // Only the endpoint and API key are checked for content here; Configure has already
            // rejected null values for every other credential.
            return this.Client != null && this.configuration != null && !String.IsNullOrWhiteSpace(this.CloudEndpoint) && !String.IsNullOrWhiteSpace(this.configuration.ApiKey);
        }

        /// <inheritdoc />>
        public virtual async Task<Tuple<bool, string>> HealthCheckAsync()
        {
            return await this.HealthCheckAsync(CancellationToken.None);
        }

        /// <inheritdoc />>
        public virtual async Task<Tuple<bool, string>> HealthCheckAsync(CancellationToken cancellationToken)
        {
            try
            {
                // IsUpAsync either returns true or throws, so the false branch below only runs if
                // that changes; failures normally land in the catch.
                if (await IsUpAsync(cancellationToken))
                {
                    return Tuple.Create<bool, string>(true, "OK");
                }
                return Tuple.Create<bool, string>(false, "Could not contact remote service.");
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost cause, such as a socket or DNS error,
                // instead of the HttpRequestException wrapper.
                return Tuple.Create<bool, string>(false, $"Could not contact remote service: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Inject custom headers to HttpClient's default headers.
        /// </summary>
        /// <param name="client">HTTP Client that will be injected with custom request headers.</param>
        protected virtual void InjectCustomRequestHeaders(HttpClient client)
        {
            // Headers that are already present are skipped, so a header from the configuration
            // never adds a second value to an existing one.
            if (this.configuration.RequestHeaders.Count > 0 && client.DefaultRequestHeaders != null)
            {
                foreach (var item in this.configuration.RequestHeaders)
                {
                    if (!client.DefaultRequestHeaders.Contains(item.Key))
                    {
                        client.DefaultRequestHeaders.Add(item.Key, item.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Calls fRetryable once. If the call result is HttpClientException with HTTP status UNAUTHORIZED, 
        /// then the client will authenticate to the remote service and call fRetryable again.
        /// If authentication fails by throwing an HttpClientException, the HTTP Status will be FORBIDDEN.
        /// </summary>
        /// <typeparam name="T">The type of the value that <paramref name="fRetryable" /> returns.</typeparam>
        /// <param name="fRetryable">Function that can be retried.</param>
        /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
        /// <exception cref="HttpClientException">
        ///     Thrown with the StatusCode value set from the SendAsync call's return value or 
        ///     set to Forbidden when GetTokenAsync cannot retreive a proper token or Unauthorized
        ///     when the token authentication already failed and it should not be retried.
        /// </exception>
        /// <returns>Value that <paramref name="fRetryable" /> returns.</returns>
        protected async Task<T> RetryOnUnauthorizedAsync<T>(Func<Task<T>> fRetryable, CancellationToken cancellationToken)
        {
            // After the login endpoint has returned 401 the same credentials would fail again, so
            // the call is refused without touching the network.
            if (this.InvalidCredentails)
            {
                throw new HttpClientException(HttpStatusCode.Unauthorized, "Unauthorized.");
            }
            try
            {
                return await fRetryable().ConfigureAwait(false);
            }
            catch (HttpClientException ex)
            {
                // Only one retry is made: a second 401 from the retried call goes out to the
                // caller unchanged.
                if (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // GetTokenAsync throws if login fails, so fRetryable is never called a second
                    // time without a new token.
                    await this.GetTokenAsync(cancellationToken);
                    return await fRetryable().ConfigureAwait(false);
                }

                throw;
            }
            catch (OperationCanceledException e)
            {
                // Timeouts from TimeoutHandler surface as TimeoutException, not here; this covers
                // cancellations that reach this point as OperationCanceledException, including
                // ones raised inside fRetryable.
                throw new HttpClientException(HttpStatusCode.ServiceUnavailable, "Remote Service Unavailable", e);
            }
        }

        /// <summary>
        /// Sends an HTTP GET request to the specified address. <paramref name="responseTransformer"/> is called after a succesfull
        /// HTTP request. Authentication is automatically applied.
        /// </summary>
        /// <typeparam name="T">The type the <paramref name="responseTransformer" /> returns.</typeparam>
        /// <param name="path">The path to be appended to the <see cref="CloudEndpoint"/> path.</param>
        /// <param name="responseTransformer">Function that transforms the response to <typeparamref name="T" />.</param>
        /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
        /// <exception cref="HttpClientException">Thrown with the StatusCode value set from the HTTP Response.EnsureSuccessStatusCode().</exception>
        /// <returns>Value returned from the <paramref name="responseTransformer"/>.</returns>
        protected async Task<T> GetAsync<T>(string path, Func<HttpResponseMessage, T> responseTransformer, CancellationToken cancellationToken)
        {
            return await GetAsync<T>(path, response => Task.FromResult(responseTransformer(response)), cancellationToken);
        }

        /// <summary>
        /// Sends an HTTP GET request to the specified address. <paramref name="responseTransformer"/> is called after a succesfull
        /// HTTP request. Authentication is automatically applied.
        /// </summary>
        /// <typeparam name="T">The type the <paramref name="responseTransformer" /> returns.</typeparam>
        /// <param name="path">The path to be appended to the <see cref="CloudEndpoint"/> path.</param>
        /// <param name="responseTransformer">Function that transforms the response to <typeparamref name="T" />.</param>
        /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
        /// <exception cref="HttpClientException">Thrown with the StatusCode value set from the HTTP Response.EnsureSuccessStatusCode().</exception>
        /// <returns>Value returned from the <paramref name="responseTransformer"/>.</returns>
        protected async Task<T> GetAsync<T>(string path, Func<HttpResponseMessage, Task<T>> responseTransformer, CancellationToken cancellationToken)
        {
            return await GetAsync<T>(path, responseTransformer, true, cancellationToken);
        }

        /// <summary>
        /// Sends an HTTP GET request to the specified address. With <paramref name="throwException"/> false the
        /// response is transformed even if its status was not successful.
        /// </summary>
        protected async Task<T> GetAsync<T>(string path, Func<HttpResponseMessage, Task<T>> responseTransformer, bool throwException, CancellationToken cancellationToken)
        {
            if (!this.IsConfigured())
            {
                throw new HttpClientException("Client has not been configured.");
            }

            return await RetryOnUnauthorizedAsync<T>(async () =>
            {
                // The path is joined to the endpoint by plain concatenation, so either the
                // endpoint or the path has to supply the separating slash.
                using (HttpResponseMessage response = await this.Client.GetAsync(this.CloudEndpoint + path, cancellationToken))
                {
                    if (!throwException && response.StatusCode != HttpStatusCode.Unauthorized)
                    {
                        return await responseTransformer(response);
                    }
                    try
                    {
                        // A status check that fails is rethrown as HttpClientException with the
                        // response status, so a 401 here sets off the retry in
                        // RetryOnUnauthorizedAsync.
                        response.EnsureSuccessStatusCode();
                    }
                    catch (HttpRequestException ex)
                    {
                        throw new HttpClientException(response.StatusCode, ex.Message, ex);
                    }
                    // The transformer runs inside the using block and must finish reading the body
                    // here, because the response is disposed afterwards.
                    return await responseTransformer(response);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Sends an HTTP POST request to the specified address. Authentication is automatically applied.
        /// </summary>
        /// <param name="path">The path to be appended to the <see cref="CloudEndpoint"/> path.</param>
        /// <param name="contentBuilder">Function that creates content to be sent in the request.</param>
        /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
        /// <exception cref="HttpClientException">Thrown with the StatusCode value set from the HTTP Response.EnsureSuccessStatusCode().</exception>
        /// <returns>The task object represending the async operation.</returns>
        protected async Task<bool> PostAsync(string path, Func<HttpContent> contentBuilder, CancellationToken cancellationToken)
        {
            return await this.PostAsync<bool>(path, contentBuilder, response => Task.FromResult(true), true, cancellationToken);
        }

        /// <summary>
        /// Sends an HTTP POST request to the specified address; an unsuccessful status is thrown as <see cref="HttpClientException"/>.
        /// </summary>
        protected async Task<T> PostAsync<T>(string path, Func<HttpContent> contentBuilder, Func<HttpResponseMessage, Task<T>> responseTransformer, CancellationToken cancellationToken)
        {
            return await this.PostAsync<T>(path, contentBuilder, responseTransformer, true, cancellationToken);
        }

        /// <summary>
        /// Sends an HTTP POST request to the specified address. <paramref name="responseTransformer"/> is called after a succesfull
        /// HTTP request. Authentication is automatically applied.
        /// </summary>
        /// <typeparam name="T">The type the <paramref name="responseTransformer" /> returns.</typeparam>
        /// <param name="path">The path to be appended to the <see cref="CloudEndpoint"/> path.</param>
        /// <param name="contentBuilder">Function that creates content to be sent in the request.</param>
        /// <param name="responseTransformer">Function that transforms the response to <typeparamref name="T" />.</param>
        /// <param name="throwException">If false, the response is transformed even if the response status was not successful.</param>
        /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
        /// <exception cref="HttpClientException">Thrown with the StatusCode value set from the HTTP Response.EnsureSuccessStatusCode().</exception>
        /// <returns>Value returned from the <paramref name="responseTransformer"/>.</returns>
        protected async Task<T> PostAsync<T>(string path, Func<HttpContent> contentBuilder, Func<HttpResponseMessage, T> responseTransformer, bool throwException = true, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await this.PostAsync<T>(path, contentBuilder, response => Task.FromResult(responseTransformer(response)), throwException, cancellationToken);
        }

        /// <summary>
        /// Sends an HTTP POST request to the specified address. <paramref name="responseTransformer"/> is called after a succesfull
        /// HTTP request. Authentication is automatically applied.
        /// </summary>
        /// <typeparam name="T">The type the <paramref name="responseTransformer" /> returns.</typeparam>
        /// <param name="path">The path to be appended to the <see cref="CloudEndpoint"/> path.</param>
        /// <param name="contentBuilder">Function that creates content to be sent in the request.</param>
        /// <param name="responseTransformer">Function that transforms the response to <typeparamref name="T" />.</param>
        /// <param name="throwException">If false, the response is transformed even if the response status was not successful.</param>
        /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
        /// <exception cref="HttpClientException">Thrown with the StatusCode value set from the HTTP Response.EnsureSuccessStatusCode().</exception>
        /// <returns>Value returned from the <paramref name="responseTransformer"/>.</returns>
        protected async Task<T> PostAsync<T>(string path, Func<HttpContent> contentBuilder, Func<HttpResponseMessage, Task<T>> responseTransformer, bool throwException = true, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!this.IsConfigured())
            {
                throw new HttpClientException("Client has not been configured.");
            }

            return await RetryOnUnauthorizedAsync<T>(async () =>
            {
                // contentBuilder is called once per attempt because content is disposed with the
                // request and cannot be sent a second time on retry.
                using (HttpResponseMessage response = await this.Client.PostAsync(this.CloudEndpoint + path, contentBuilder(), cancellationToken))
                {
                    // 401 is thrown before the transformer, even when throwException is false,
                    // so an expired token always triggers the login retry.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new HttpClientException(HttpStatusCode.Unauthorized, "Unauthorized.");
                    }

                    // A transformer failure is kept here so it can be reported with the response
                    // status code below.
                    Exception transformException = null;
                    if (response.IsSuccessStatusCode || !throwException)
                    {
                        try
                        {
                            return await responseTransformer(response);
                        }
                        catch (Exception ex)
                        {
                            transformException = ex;
                        }
                    }

                    try
                    {
                        // For an unsuccessful status this throws and becomes the reported error.
                        // When the status was successful and the transformer threw, it passes and
                        // the stored transform exception is rethrown instead.
                        response.EnsureSuccessStatusCode();
                        throw new HttpClientException(response.StatusCode, transformException.Message, transformException);
                    }
                    catch (HttpRequestException ex)
                    {
                        throw new HttpClientException(response.StatusCode, ex.Message, ex);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Deletes the specified ressource.
        /// </summary>
        /// <param name="path">The path to be appended to the <see cref="CloudEndpoint"/> path.</param>
        /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
        /// <returns>The task object represending the async operation.</returns>
        protected async Task<bool> DeleteAsync(string path, CancellationToken cancellationToken)
        {
            return await this.DeleteAsync<bool>(path, response => Task.FromResult(true), cancellationToken);
        }

        /// <summary>
        /// Deletes the specified ressource.
        /// </summary>
        /// <typeparam name="T">The type the <paramref name="responseTransformer" /> returns or <see cref="bool"/> if the method is called via <see cref="DeleteAsync(string, CancellationToken)"/>.</typeparam>
        /// <param name="path">The path to be appended to the <see cref="CloudEndpoint"/> path.</param>
        /// <param name="responseTransformer">Function that transforms the response to <typeparamref name="T" />.</param>
        /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
        /// <returns>Value returned from the <paramref name="responseTransformer"/>.</returns>
        protected async Task<T> DeleteAsync<T>(string path, Func<HttpResponseMessage, T> responseTransformer, CancellationToken cancellationToken)
        {
            return await this.DeleteAsync<T>(path, response => Task.FromResult(responseTransformer(response)), cancellationToken);
        }

        /// <summary>
        /// Deletes the specified ressource.
        /// </summary>
        /// <typeparam name="T">The type the <paramref name="responseTransformer" /> returns or <see cref="bool"/> if the method is called via <see cref="DeleteAsync(string, CancellationToken)"/>.</typeparam>
        /// <param name="path">The path to be appended to the <see cref="CloudEndpoint"/> path.</param>
        /// <param name="responseTransformer">Function that transforms the response to <typeparamref name="T" />.</param>
        /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
        /// <returns>Value returned from the <paramref name="responseTransformer"/>.</returns>
        protected async Task<T> DeleteAsync<T>(string path, Func<HttpResponseMessage, Task<T>> responseTransformer, CancellationToken cancellationToken)
        {
            if (!this.IsConfigured())
            {
                throw new HttpClientException("Client has not been configured.");
            }

            return await RetryOnUnauthorizedAsync<T>(async () =>
            {
                using (HttpResponseMessage response = await this.Client.DeleteAsync(this.CloudEndpoint + path, cancellationToken))
                {
                    try
                    {
                        response.EnsureSuccessStatusCode();
                    }
                    catch (HttpRequestException ex)
                    {
                        throw new HttpClientException(response.StatusCode, ex.Message, ex);
                    }
                    return await responseTransformer(response);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Gets the REST API authorization token for the current client instance.
        /// </summary>
        /// <returns><c>true</c> if authentication was successful, otherwise false.</returns>
        /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
        /// <exception cref="HttpClientException">Thrown with the StatusCode value set from the HTTP Response.EnsureSuccessStatusCode().</exception>
        private async Task<bool> GetTokenAsync(CancellationToken cancellationToken)
        {
            bool result = false;

            if (this.InvalidCredentails)
            {
                return result;
            }
            // Login goes through a separate plain HttpClient without TimeoutHandler and without
            // the Authorization header, so the request carries no old token and has no timeout
            // from the configuration.
            using (HttpClient client = new HttpClient())
            {

                this.InjectCustomRequestHeaders(client);
                JObject body = new JObject
                {
                    new JProperty("clientId", this.configuration.ClientId),
                    new JProperty("secret", this.configuration.ClientSecret),
                    new JProperty("vaultGuid", this.configuration.VaultGuid),
                    new JProperty("apiKey", this.configuration.ApiKey),
                    new JProperty("serialNumber", this.configuration.SerialNumber)
                };

                // The server GUID is sent only when it has content. The serial number is always
                // sent, as null when it is not set.
                if (!string.IsNullOrWhiteSpace(this.configuration.CloudManagementApiServerGuid))
                {
                    body["cloudManagementApiServerGuid"] = this.configuration.CloudManagementApiServerGuid;
                }

                string strBody = JsonConvert.SerializeObject(body);
                HttpContent content = new StringContent(strBody, Encoding.UTF8, "application/json");
                if (this.configuration.LoginRequestBodyFormat == RequestBodyFormat.FormEncodedString)
                {
                    var fields = new List<KeyValuePair<string, string>>();
                    foreach (var property in body.Properties())
                    {
                        fields.Add(new KeyValuePair<string, string>(property.Name, (string)property.Value));
                    }
                    content = new FormUrlEncodedContent(fields);
                }
                try
                {
                    string url = this.CloudEndpoint;
                    using (HttpResponseMessage response = await client.PostAsync(url + "/login", content, cancellationToken))
                    {
                        try
                        {
                            response.EnsureSuccessStatusCode();
                        }
                        catch (HttpRequestException ex)
                        {
                            // Only a 401 from the login endpoint marks the credentials as
                            // permanently bad. Other statuses, such as 5xx, can be retried on a
                            // later call.
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                this.InvalidCredentails = true;
                            }
                            throw new HttpClientException(response.StatusCode, ex.Message, ex);
                        }
                        // The whole response body is used as the token as it is, without any JSON
                        // parsing.
                        string token = await response.Content.ReadAsStringAsync();
                        await this.VerifyTokenAsync(token);
                        // The token is set on the shared Client's default headers, so every later
                        // call from this instance uses it.
                        this.Client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    // A plain HttpClient reports its own timeout as a TaskCanceledException, while
                    // a failure wrapping a cancellation is mapped here to ServiceUnavailable.
                    if (ex.InnerException is OperationCanceledException)
                    {
                        throw new HttpClientException(HttpStatusCode.ServiceUnavailable, "Remote Service Unavailable", ex);
                    }
                    throw;
                }
            }
            return result;
        }


        /// <summary>
        /// Checks a token received from the login endpoint before it is used; throws if it is not
        /// to be trusted.
        /// </summary>
        /// <param name="token">The token.</param>
        protected virtual Task VerifyTokenAsync(string token)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets if the remote service is up.
        /// </summary>
        /// <returns><c>true</c> if the HTTP request succeeded, otherwise false.</returns>
        /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
        private async Task<bool> IsUpAsync(CancellationToken cancellationToken)
        {
            using (HttpClient client = new HttpClient())
            {
                InjectCustomRequestHeaders(client);
                
                // The health check uses a separate client without the bearer token and the
                // configured timeout, so it depends only on the endpoint being reachable.
                using (HttpResponseMessage response = await client.GetAsync(this.CloudEndpoint + "/up", cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    return true;
                }
            }
        }

        /// <inheritdoc />>
        ~AbstractClient()
        {
            this.Dispose(false);
        }

        /// <inheritdoc />>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            // Client is a managed object, so it is disposed only from Dispose and never from the
            // finalizer, where it may already have been finalized.
            if (disposing)
            {
                this.Client?.Dispose();
            }
            this.disposed = true;
        }
    }
}
