using System;
using System.Linq;
using System.Net;
using Microsoft.SharePoint.Client;
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    /// <summary>
    /// Client context class for SP API to support
    /// quota throttling. The throttling support needs
    /// to be added due to the following:
    /// 
    /// When the service quota is consumed, the remote
    /// service sends instructions for the quota enforcement 
    /// that are then observed in the service response.
    /// With SP API, these instructions are however sent 
    /// back only when the client uses the REST API directly,
    /// thus making rate limit handling necessary for the connector.
    /// 
    /// LINKS
    /// SP Request service code sample:
    /// https://github.com/OfficeDev/PnP-Samples/blob/master/Core/RequestServices.PCL/RequestService.cs
    /// 
    /// Discussion about problems:
    /// https://github.com/SharePoint/sp-pnp-docs/issues/192
    /// </summary>
    public class ClientContextWithThrottlingSupport : ClientContext
    {
        /// <summary>
        /// Caps the retries only, so with the first attempt a throttled query runs at most four
        /// times in all.
        /// </summary>
        private int MaxRetries { get; set; } = 3;
        /// <summary>
        /// I.e. essentially, HTTP 429 and HTTP 503.
        /// </summary>
        private readonly HttpStatusCode[] ThrottlingErrorCodes = new[] { (HttpStatusCode)429, HttpStatusCode.ServiceUnavailable };

        /// <summary>
        /// Taken from the pending request before each query is sent; the status and header checks
        /// after each query read through this executor.
        /// </summary>
        public WebRequestExecutor RequestExecutor { get; set; }

        private IRateLimiter RateLimiter { get; }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="webFullUrl"></param>
        /// <param name="rateLimiter"></param>
        public ClientContextWithThrottlingSupport(string webFullUrl, IRateLimiter rateLimiter) : base(webFullUrl)
        {
            // ExecuteQuery takes each query's own executor again before sending it.
            RequestExecutor = PendingRequest?.RequestExecutor;
            RateLimiter = rateLimiter ?? throw new ArgumentNullException(nameof(rateLimiter));
        }

        /// <summary>
        /// Sets the cooldown period of the connector instance, if necessary.
        /// </summary>
        /// <param name="responseHeaders">Response headers from a succcesful request</param>
        public void SetCooldownPeriod(WebHeaderCollection responseHeaders)
        {
            // -1 marks a value the response did not supply; the rate limiter receives all four
            // values either way, so a call with no headers passes four -1 values.
            int cooldownPeriod = -1;
            int requestLimit = -1;
            int requestsRemaining = -1;
            int resetSeconds = -1;

            if (responseHeaders != null && responseHeaders.Count > 0)
            {
                // Try getting the cooldown period
                if (int.TryParse(responseHeaders.Get("Retry-After"), out cooldownPeriod))
                {
                    // When Retry-After parses, the RateLimit headers are not read at all, so their
                    // values stay -1.
                    MfLog.Debug($"The connection is throttling. Waiting the future requests for {cooldownPeriod} seconds.");
                }
                else
                {
                    // A missing header is replaced by "-1", which parses back to -1, so an absent
                    // header and a parse failure both leave the value at -1.
                    if (int.TryParse(responseHeaders.AllKeys.Contains("RateLimit-Limit") ? responseHeaders.Get("RateLimit-Limit") : "-1", out int requestsPerMinute))
                    {
                        requestLimit = requestsPerMinute;
                    }

                    if (int.TryParse(responseHeaders.AllKeys.Contains("RateLimit-Remaining") ? responseHeaders.Get("RateLimit-Remaining") : "-1", out int rlRemaining))
                    {
                        requestsRemaining = rlRemaining;
                    }

                    if (int.TryParse(responseHeaders.AllKeys.Contains("RateLimit-Reset") ? responseHeaders.Get("RateLimit-Reset") : "-1", out int rlReset))
                    {
                        resetSeconds = rlReset;
                    }
                }
            }

            // Logs only when at least one RateLimit header was found.
            if (resetSeconds != -1 || requestLimit != -1 || requestsRemaining != -1)
            {
                MfLog.Debug($"SharePoint RateLimitReset: {resetSeconds}, " +
                    $"SharePoint RateLimitLimit: {requestLimit}, " +
                    $"SharePoint RateLimitRemaining: {requestsRemaining}");
            }

            // Always called, even with every value at -1, so the limiter can also clear an earlier
            // cooldown.
            RateLimiter.SetCooldownPeriod(cooldownPeriod, requestLimit, requestsRemaining, resetSeconds);
        }

        /// <summary>
        /// Executes the SP API query.
        /// </summary>
        public override void ExecuteQuery()
        {
            this.ExecuteQuery(retryCount: 0);
        }

        /// <summary>
        /// Retries by recursion; retryCount grows by one per call, so the depth stays bounded by
        /// MaxRetries. A retry sends the throttled request again, as the context's pending request
        /// is a new, empty one once the first attempt is sent.
        /// </summary>
        private void ExecuteQuery(int retryCount = 0, ClientRequest request = null)
        {
            try
            {
                /// Ensure a request is possible
                RateLimiter.ConsumeServiceQuota(Core.ConnectorOperations.Throttling.Limits.Service.SharePointService);

                /// Execute the request
                request = request ?? PendingRequest;
                RequestExecutor = request?.RequestExecutor;
                if (retryCount == 0) base.ExecuteQuery(); else RetryQuery(request);

                /// Update cooldown period if one exists
                if (RequestExecutor.StatusCode == HttpStatusCode.OK && RequestExecutor.WebRequest.HaveResponse)
                {
                    // Only a completed 200 response is checked, because services may send
                    // RateLimit hints before quota runs out.
                    SetCooldownPeriod(RequestExecutor.ResponseHeaders);
                }
            }
            catch (WebException webException)
            {
                MfLog.Warn($"A web exception with the message '{webException.Message?.WithoutLineEndings()}' was thrown while executing a request.");
                // Without an HTTP response there is no status code to judge throttling, so the
                // failure is converted at once and not retried.
                if (!(webException.Response is HttpWebResponse webResponse))
                {
                    throw ExceptionConverter.ConvertException(webException);
                }

                var responseToTest = (webException).Response as HttpWebResponse;

                HttpStatusCode currentStatusCode = responseToTest.StatusCode;
                // Only 429 and 503 count as throttling; other status codes neither set a cooldown
                // nor retry.
                bool isRequestThrottlingEnabled = ThrottlingErrorCodes.Contains(currentStatusCode);

                /// Process the cooldown period if necessary
                if (isRequestThrottlingEnabled)
                {
                    // Records the Retry-After before retrying, so the ConsumeServiceQuota call in
                    // the next attempt can honour the wait.
                    SetCooldownPeriod(responseToTest.Headers);
                }

                /// Retry the request if possible
                if (RequestCanBeRetried(currentStatusCode, retryCount))
                {
                    MfLog.Debug($"Retrying the request. Count = {retryCount}");

                    retryCount++;
                    // An exception from the nested attempt is already a converted
                    // ConnectorException; the outer catch-all converts it once more.
                    ExecuteQuery(retryCount, request);
                }
                else
                {
                    throw ExceptionConverter.ConvertException(webException);
                }
            }
            // If the sharepoint authentication fails, 
            // a "AuthenticationFailedException" exception will be received.
            // In such cases we should display the full message in the dialog,
            // so we need to re-throw the caught exception as is,
            // to avoid finally generating a ConnectorException.
            catch (CyviRel.Extensibility.ExternalRepositories.Exceptions.AuthenticationFailedException ex)
            {
                MfLog.Warn($"Authentication failed: {ex.Message}");
                // Rethrown unchanged so its full message reaches the user instead of being wrapped
                // in a ConnectorException.
                throw;
            }
            catch (Exception e)
            {
                throw ExceptionConverter.ConvertException(e);
            }
        }

        /// <summary>
        /// Returns whether the request can be retried.
        /// </summary>
        /// <param name="currentStatusCode"></param>
        /// <param name="retryCount"></param>
        /// <returns></returns>
        public bool RequestCanBeRetried(HttpStatusCode currentStatusCode, int retryCount)
        {
            // With retryCount starting at 0 and MaxRetries 3, retries happen for counts 0, 1 and 2
            // only.
            return retryCount < MaxRetries && ThrottlingErrorCodes.Contains(currentStatusCode);
        }

    }
}
