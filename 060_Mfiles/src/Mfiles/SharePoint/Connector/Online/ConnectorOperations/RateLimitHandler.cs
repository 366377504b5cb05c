/*
 * Delegating HTTP handler that charges each outgoing Graph request against a rate limiter's quota,
 * passes Retry-After values back to the limiter, and resends throttled requests. A request is sent
 * once and, if the response counts as throttling, resent up to three more times, each time as a
 * clone of the last request. The final response is returned whether or not the throttling stopped,
 * and without a limiter requests go straight to the inner handler.
 */
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling;
using Mfiles.SharePoint.Connector.Online.ExtensionMethods;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    public class RateLimitHandler : DelegatingHandler
    {
        private IRateLimiter RateLimiter { get; }

        /// <summary>
        /// Counts retries after the first attempt, so a request is sent at most four times.
        /// </summary>
        private int MaxRetry { get; } = 3;

        public RateLimitHandler(IRateLimiter rateLimiter) : base()
        {
            RateLimiter = rateLimiter;
        }

        public RateLimitHandler(IRateLimiter rateLimiter, HttpMessageHandler innerHandler) : this(rateLimiter)
        {
            InnerHandler = innerHandler;
            RateLimiter = rateLimiter;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage httpRequestMessage, CancellationToken cancellationToken)
        {
            HttpResponseMessage httpResponseMessage = await SendWithRateLimitAsync(httpRequestMessage, cancellationToken);

            if (httpResponseMessage.IsThrottling())
            {

                httpResponseMessage = await SendRetryWithRateLimitAsync(httpResponseMessage, cancellationToken);
            }

            return httpResponseMessage;
        }

        private async Task<HttpResponseMessage> SendRetryWithRateLimitAsync(HttpResponseMessage httpResponseMessage, CancellationToken cancellationToken)
        {
            int retryAttempt = 0;
            // No delay is inserted between attempts here beyond whatever ConsumeServiceQuota does.
            while (retryAttempt < MaxRetry)
            {
                // A request message cannot be sent twice, so each retry sends a clone of the
                // request behind the last response.
                var httpRequestRetryMessage = await httpResponseMessage.RequestMessage.CloneAsync();

                httpResponseMessage = await SendWithRateLimitAsync(httpRequestRetryMessage, cancellationToken);
                retryAttempt++;

                if (!httpResponseMessage.IsThrottling())
                {
                    return httpResponseMessage;
                }
            }
            return httpResponseMessage;
        }

        private async Task<HttpResponseMessage> SendWithRateLimitAsync(HttpRequestMessage httpRequestMessage, CancellationToken cancellationToken)
        {
            if (RateLimiter != null)
            {

                // Quota is consumed before sending, so every attempt, retries included, is
                // counted.
                RateLimiter.ConsumeServiceQuota(Limits.Service.GraphIdentityAndAccessService);

                HttpResponseMessage httpResponseMessage = await base.SendAsync(httpRequestMessage, cancellationToken);

                // Other status codes, such as 404, leave the cooldown unchanged. Example: a
                // Retry-After of 30 seconds passes 30, a missing header passes -1, and the int
                // cast truncates 2.7 seconds to 2.
                if (httpResponseMessage.StatusCode == HttpStatusCode.OK || httpResponseMessage.IsThrottling())
                {
                    //after a success or a throttling response, set the cooldown the response's Retry-After asks for
                    RateLimiter.SetCooldownPeriod((int?)httpResponseMessage.Headers.RetryAfter?.Delta?.TotalSeconds ?? -1, -1, -1, -1);
                }

                return httpResponseMessage;
            }

            return await base.SendAsync(httpRequestMessage, cancellationToken);
        }
    }
}
