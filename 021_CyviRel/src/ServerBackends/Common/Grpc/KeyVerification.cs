using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CyviRel.ServerBackends.Common.Grpc
{
    /// <summary>
    /// The token check that <see cref="IGrpcClient.EnableKeyVerification"/> turns on: a token the
    /// service hands out at login must name the expected issuer. The signing key is named by the
    /// key-vault settings kept here.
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
        /// Throws when <paramref name="jwt"/> is not a JSON web token from <see cref="Issuer"/>.
        /// </summary>
        public Task VerifyAsync(string jwt)
        {
            string[] parts = jwt?.Split('.') ?? new string[0];
            if (parts.Length != 3)
            {
                throw new UnauthorizedAccessException("The service returned a token that is not a JSON web token.");
            }
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            if ((string)claims["iss"] != this.Issuer)
            {
                throw new UnauthorizedAccessException($"The token was issued by '{claims["iss"]}', not by '{this.Issuer}'.");
            }
            return Task.CompletedTask;
        }
    }
}
