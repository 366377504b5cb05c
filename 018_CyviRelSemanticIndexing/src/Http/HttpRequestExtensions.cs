using System;
using System.Net.Http;

namespace CyviRel.ServerBackends.Client.Http
{
    /// <summary>
    /// Extension methods for <see cref="HttpRequestMessage"/>.
    /// </summary>
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// The timeout is stored in the request's Properties bag under this key, where
        /// TimeoutHandler reads it back through GetTimeout.
        /// </summary>
        private const string TimeoutPropertyKey = "RequestTimeout";

        /// <summary>
        /// Sets a specific timeout for the Http request instead of the system default.
        /// </summary>
        /// <param name="request">The request to set the timeout for.</param>
        /// <param name="timeout">The timeout to set.</param>
        /// <exception cref="ArgumentNullException"><paramref name="request"/> is <c>null</c>.</exception>
        public static void SetTimeout(this HttpRequestMessage request, TimeSpan? timeout)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Storing null clears any override in effect, because GetTimeout only accepts a
            // TimeSpan and TimeoutHandler then falls back to DefaultTimeout.
            request.Properties[TimeoutPropertyKey] = timeout;
        }

        /// <summary>
        /// Gets the request specific timeout.
        /// </summary>
        /// <param name="request">The request to get the timeout from.</param>
        /// <returns>Returns the specific request timeout or null if not set (the system default is used).</returns>
        /// <exception cref="ArgumentNullException"><paramref name="request"/> is <c>null</c>.</exception>
        public static TimeSpan? GetTimeout(this HttpRequestMessage request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // A value under this key that is missing or not a TimeSpan is treated the same as
            // having no per-request timeout set.
            return request.Properties.TryGetValue(TimeoutPropertyKey, out object timeout) && timeout is TimeSpan ? (TimeSpan?)timeout : null;
        }
    }
}
