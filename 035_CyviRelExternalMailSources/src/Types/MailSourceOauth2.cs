/*
 * Holds a mail source's OAuth2 settings: type, status, user info, serialized token cache,
 * configuration text and proxy address. ExternalMailSourceImap4 uses Oauth2UserInfo as the IMAP
 * user name and ProxyAddress for the proxy.
 */
using Newtonsoft.Json;

namespace CyviRel.ExternalMailSources.Types
{
    public class MailSourceOauth2
    {
        [JsonProperty("type")]
        public MailSourceOauth2Type Oauth2Type { get; set; }
        
        [JsonProperty("status")]
        public MailSourceOauth2Status Oauth2Status { get; set; }
        
        [JsonProperty("userInfo")]
        public string Oauth2UserInfo { get; set; }
        
        [JsonProperty("tokenCache")]
        public Bytes TokenCache { get; set; } = new Bytes();

        [JsonProperty("configuration")]
        public string Oauth2Configuration { get; set; }

        [JsonProperty("proxyAddress")]
        public string ProxyAddress { get; set; }

        /// <summary>
        /// Every string starts empty, both enums start at Unknown and TokenCache gets a new Bytes,
        /// so no property is null.
        /// </summary>
        public MailSourceOauth2()
        {
            this.Oauth2Configuration = "";
            this.Oauth2Status = MailSourceOauth2Status.Unknown;
            this.Oauth2Type = MailSourceOauth2Type.Unknown;
            this.Oauth2UserInfo = "";
            this.TokenCache = new Bytes();
            this.ProxyAddress = "";
        }

        /// <summary>
        /// TokenCache is shared with the source, so bytes written through one object's cache appear
        /// in the other until one of them is given a new Bytes.
        /// </summary>
        public MailSourceOauth2(MailSourceOauth2 source)
        {
            this.Oauth2Configuration = source.Oauth2Configuration;
            this.Oauth2Status = source.Oauth2Status;
            this.Oauth2Type = source.Oauth2Type;
            this.Oauth2UserInfo = source.Oauth2UserInfo;
            this.TokenCache = source.TokenCache;
            this.ProxyAddress = source.ProxyAddress;
        }
    }
}
