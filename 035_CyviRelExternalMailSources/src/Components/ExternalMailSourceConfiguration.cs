/*
 * Holds the OAuth client ID, tenant ID and client secret that Json.NET maps from their snake_case
 * keys, and Clone gives a copy of them.
 */
using CyviRel.ExternalMailSources.Types;
using Newtonsoft.Json;

namespace CyviRel.ExternalMailSources.Components
{
    internal class ExternalMailSourceConfiguration
    {
        /// <summary>
        /// MemberwiseClone copies the three string references; strings are immutable, so setting a
        /// property on the copy leaves the original unchanged.
        /// </summary>
        public ExternalMailSourceConfiguration Clone()
        {
            return (ExternalMailSourceConfiguration) this.MemberwiseClone();
        }

        [JsonProperty("client_id")]
        public string ClientId { get; set; }

        [JsonProperty("tenant_id")]
        public string TenantId { get; set; }

        [JsonProperty("client_secret")]
        public string ClientSecret { get; set; }

        public ExternalMailSourceConfiguration()
        {

        }
    }
}
