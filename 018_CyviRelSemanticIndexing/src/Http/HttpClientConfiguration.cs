using System;
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Client.Http
{
    /// <summary>
    /// Contains configuration for the HTTP client.
    /// </summary>
    public class HttpClientConfiguration
    {
        /// <summary>
        /// The REST API endpoint URL.
        /// </summary>
        public string Endpoint { get; set; }

        /// <summary>
        /// The Aino Vault GUID.
        /// </summary>
        public string VaultGuid { get; set; }

        /// <summary>
        /// The Service Account VaultID.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// The ClientSecret.
        /// </summary>
        public string ClientSecret { get; set; }

        /// <summary>
        /// The Aino Api Key.
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// Timeout to be used for the first request - even if the next one should be more rapid. 
        /// If no connection to the service can be made, the default system timeout is exceeded.
        /// Consider setting the <see cref="System.Net.ServicePointManager.DnsRefreshTimeout"/> if a large number of remote service instances are used.
        /// </summary>
        public TimeSpan? Timeout { get; set; }

        /// <summary>
        /// Custom headers that are added to the request.
        /// </summary>
        public IDictionary<string, string> RequestHeaders { get; set; }

        /// <summary>
        /// OnPrem serial number.
        /// </summary>
        public string SerialNumber { get; set; }

         /// <summary>
        /// The Cloud Management Api Server GUID.
        /// </summary>
        public string CloudManagementApiServerGuid { get; set; }

        /// <summary>
        /// The body format of the login request.
        /// </summary>
        public RequestBodyFormat LoginRequestBodyFormat { get; set; }
    }
}
