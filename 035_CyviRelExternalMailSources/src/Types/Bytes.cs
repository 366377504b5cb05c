/*
 * Wraps a byte array that Json.NET writes as a base64 string under "base64"; it is empty by
 * default.
 */
using Newtonsoft.Json;

namespace CyviRel.ExternalMailSources.Types
{
    public class Bytes
    {
        [JsonProperty("base64")]
        public byte[] ByteArray { get; set; } = new byte[0];

        public Bytes()
        {
        }
    }
}
