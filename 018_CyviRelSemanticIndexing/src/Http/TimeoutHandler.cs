using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.Client.Http
{
    /// <summary>
    /// <see cref="HttpClient"/> handler that allows setting request timeouts.
    /// This is especially useful for long running calls, as the the default <see cref="HttpClient"/> timeout can only be set once.
    /// </summary>
    public class TimeoutHandler : DelegatingHandler
    {
        /// <summary>
        /// Default timeout, if not overridden in the <see cref="System.Net.Http.HttpRequestMessage"/>.
        /// </summary>
        /// <value>
        /// Gets or sets the default timeout.
        /// </value>
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(100);

		/// <summary>
		/// Send HTTP request
		/// </summary>
		/// <param name="request">HTTP request message</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <returns>The task object representing the asynchronous operation.</returns>
		/// <exception cref="TimeoutException">The request timed out.</exception>
		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The linked source is disposed once the send completes, which also stops its timer.
            // It is null when the timeout is infinite, and using accepts a null resource.
            using (CancellationTokenSource cancellationTokenSourceWithTimeout = GetCancellationTokenSource(request, cancellationToken))
            {
                try
                {
                    return await base.SendAsync(request, cancellationTokenSourceWithTimeout?.Token ?? cancellationToken);
                }
                catch (OperationCanceledException oce) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException("Operation was cancelled due to request timeout.", oce);
                }
            }
        }

		/// <summary>
		/// Returns a <see cref="CancellationTokenSource" /> with a timeout from the request or the default timeout.
		/// </summary>
		/// <param name="request">The request to get timeout value from.</param>
		/// <param name="cancellationToken">Existing cancellation token to link to.</param>
		/// <returns><see cref="CancellationTokenSource" />, or null if no timeout is set for this request.</returns>
		private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            TimeSpan timeout = request.GetTimeout() ?? DefaultTimeout;
            // InfiniteTimeSpan means no timer at all. CancelAfter would also accept it, but
            // skipping it avoids creating a token source that is never needed.
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                return null;
            }

            // Linking keeps cancellation by the caller working alongside the timeout; for example,
            // a 60-second default fires 60 seconds after the send starts unless the caller cancels
            // sooner.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);

            return cts;
        }
    }
}
