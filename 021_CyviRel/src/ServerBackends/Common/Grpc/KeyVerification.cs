using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CyviRel.ServerBackends.Common.Grpc
{
    /// <summary>
    /// The token check that <see cref="IGrpcClient.EnableKeyVerification"/> turns on: a token the
    /// service hands out at login must be signed (RS256) with the key the key vault holds under
    /// <see cref="KeyName"/> and name the expected issuer. The key is read from the key vault with
    /// the client credentials kept here.
    /// </summary>
    public class KeyVerification
    {
        public KeyVerification(string keyName, string keyVaultUri, string azureTenantId, string keyVaultClientId, string keyVaultClientSecret, string issuer)
        {
            this.KeyName = keyName;
            this.KeyVaultUri = keyVaultUri;
            this.AzureTenantId = azureTenantId;
            this.KeyVaultClientId = keyVaultClientId;
            this.KeyVaultClientSecret = keyVaultClientSecret;
            this.Issuer = issuer;
        }

        public string KeyName { get; }
        public string KeyVaultUri { get; }
        public string AzureTenantId { get; }
        public string KeyVaultClientId { get; }
        public string KeyVaultClientSecret { get; }
        public string Issuer { get; }

        /// <summary>
        /// Throws when <paramref name="jwt"/> is not a JSON web token from <see cref="Issuer"/> signed
        /// with the key vault's key.
        /// </summary>
        public async Task VerifyAsync(string jwt)
        {
            string[] parts = jwt?.Split('.') ?? new string[0];
            if (parts.Length != 3)
            {
                throw new UnauthorizedAccessException("The service returned a token that is not a JSON web token.");
            }
            var header = JObject.Parse(Encoding.UTF8.GetString(Decode(parts[0])));
            if ((string)header["alg"] != "RS256")
            {
                throw new UnauthorizedAccessException($"The token is not signed with RS256 but '{header["alg"]}'.");
            }
            var claims = JObject.Parse(Encoding.UTF8.GetString(Decode(parts[1])));
            if ((string)claims["iss"] != this.Issuer)
            {
                throw new UnauthorizedAccessException($"The token was issued by '{claims["iss"]}', not by '{this.Issuer}'.");
            }
            var key = await GetKeyAsync().ConfigureAwait(false);
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Decode((string)key["n"]), Exponent = Decode((string)key["e"]) });
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    throw new UnauthorizedAccessException($"The token's signature does not match key '{this.KeyName}'.");
                }
            }
        }

        /// <summary>
        /// Signs in to the key vault with the client credentials and reads the public key (a JSON web key).
        /// </summary>
        private async Task<JObject> GetKeyAsync()
        {
            using (var http = new HttpClient())
            {
                var login = await http.PostAsync($"{this.KeyVaultUri.TrimEnd('/')}/{this.AzureTenantId}/oauth2/v2.0/token", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "client_credentials", ["client_id"] = this.KeyVaultClientId, ["client_secret"] = this.KeyVaultClientSecret, ["scope"] = "https://vault.azure.net/.default"
                })).ConfigureAwait(false);
                if (!login.IsSuccessStatusCode)
                    throw new UnauthorizedAccessException($"The key vault refused the sign-in: {(int)login.StatusCode} {login.StatusCode}.");
                var request = new HttpRequestMessage(HttpMethod.Get, $"{this.KeyVaultUri.TrimEnd('/')}/keys/{Uri.EscapeDataString(this.KeyName)}?api-version=7.4");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (string)JObject.Parse(await login.Content.ReadAsStringAsync().ConfigureAwait(false))["access_token"]);
                var response = await http.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new UnauthorizedAccessException($"The key vault refused key '{this.KeyName}': {(int)response.StatusCode} {response.StatusCode}.");
                return (JObject)JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))["key"];
            }
        }

        private static byte[] Decode(string base64Url)
        {
            string base64 = base64Url.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
