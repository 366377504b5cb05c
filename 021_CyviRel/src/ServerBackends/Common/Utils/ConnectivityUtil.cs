using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.Common.Utils
{
    /// <summary>
    /// Runs the network checks behind <see cref="IRemoteClient.NetworkCheckAsync"/>: host lookup,
    /// ping and a test request to the service.
    /// </summary>
    public static class ConnectivityUtil
    {
        private const int PingTimeoutMs = 5000;

        /// <summary>
        /// Checks an HTTP service; the test request is a GET of <paramref name="url"/>.
        /// </summary>
        public static async Task<NetworkTestResults> TestNetworkAsync(Uri url, CancellationToken cancellationToken = default)
        {
            return await TestNetworkAsync(url.Host, async () =>
            {
                // Each check uses a new client, disposed afterwards. Only this GET observes the
                // cancellation token.
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false))
                {
                    // A non-success answer is reported as code and reason, such as "404 Not
                    // Found".
                    return response.IsSuccessStatusCode ? "OK" : $"{(int)response.StatusCode} {response.ReasonPhrase}";
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks a service that is not spoken to over HTTP (gRPC); the test request is a TCP connection.
        /// </summary>
        public static async Task<NetworkTestResults> TestNetworkAsync(string host, int port, CancellationToken cancellationToken = default)
        {
            return await TestNetworkAsync(host, async () =>
            {
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(host, port).ConfigureAwait(false);
                    return "OK";
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the three checks in order and never lets a failure out. Each records the innermost
        /// exception message in its status, and the next check still runs.
        /// </summary>
        private static async Task<NetworkTestResults> TestNetworkAsync(string host, Func<Task<string>> request)
        {
            var results = new NetworkTestResults();
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                // A lookup that returns no address is reported, not thrown.
                results.DnsStatus = addresses.Length > 0 ? "OK" : "No address found for " + host;
            }
            catch (Exception ex)
            {
                results.DnsStatus = ex.GetBaseException().Message;
            }

            try
            {
                using (var ping = new Ping())
                {
                    // Waits at most 5 seconds. A timeout comes back as the TimedOut status, not as
                    // an exception.
                    var reply = await ping.SendPingAsync(host, PingTimeoutMs).ConfigureAwait(false);
                    results.PingStatus = reply.Status == IPStatus.Success ? "OK" : reply.Status.ToString();
                    results.PingRoundtripTime = reply.RoundtripTime;
                }
            }
            catch (Exception ex)
            {
                results.PingStatus = ex.GetBaseException().Message;
            }

            try
            {
                results.RequestStatus = await request().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                results.RequestStatus = ex.GetBaseException().Message;
            }
            return results;
        }
    }
}
