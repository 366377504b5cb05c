/*
 * Holds OAuth2 client settings copied from an OAuth2CredentialsSettings object and tracks the
 * current access token, its expiry and an optional refresh token. Tokens arrive either from a
 * token-service JSON response through SetTokensFromResponse, or from the M-Files vault's named
 * value storage through GetTokensFromStorage followed by SetTokensFromStorage.
 * StoreAccessTokenToNvs writes them back as JSON under a SHA-256 key built from the endpoint host
 * and every credential field, then sweeps the whole namespace for expired or unreadable entries.
 * HasAccessTokenExpired decides when a new token is due, and ClearTokens empties memory and
 * removes the stored entry. Failures during the sweep are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Fenleno.RestDataProvider.Exceptions;

namespace Fenleno.RestDataProvider.Credentials
{
    public class OAuth2Credentials
    {
        /// <summary>
        /// Only stored here and exposed through SendCredentialsAs; nothing in this class reads it.
        /// </summary>
        public enum CredentialsLocation
        {
            RequestBody, BasicAuthHeader
        }

        /// <summary>
        /// The named value storage operations will fail if item can't be serialized.
        /// </summary>
        private const MFNamedValueType NvsValueType = MFNamedValueType.MFConfigurationValue;

        /// <summary>
        /// Using company specific namespace to neatly group our keys.
        /// </summary>
        private const string NvsNamespace = "Fenleno.RestObjectTypeConnector.OAuth";

        public string AuthorizationEndpoint { get; }

        public string GrantType { get; }

        public string Scope { get; }

        public string ClientId { get; }

        public string ClientSecret { get; }

        public string Username { get; }

        public string Password { get; }

        public CredentialsLocation SendCredentialsAs { get; }

        /// <summary>
        /// Response field names are appended to "$." and passed to SelectToken, so "access_token"
        /// reads a top-level property and "data.token" reads a nested one.
        /// </summary>
        private string AccessTokenResponseField { get; }

        private string ExpiresResponseField { get; }

        private string RefreshTokenResponseField { get; }

        public string AccessTokenHeader { get; }

        public string AccessTokenHeaderPrefix { get; }

        // NOTE this value will be lost when connector will be disposed.
        public string AccessToken { get; private set; }

        /// <summary>
        /// Null means no known expiry, which HasAccessTokenExpired treats as never expiring.
        /// </summary>
        private DateTime? AccessTokenExpiration { get; set; }

        /// <summary>
        /// Has a private setter because SetTokensFromStorage overrides the configured value with
        /// whether a stored refresh token exists.
        /// </summary>
        public bool UseRefreshTokens { get; private set; }

        // NOTE this value will be lost when connector will be disposed.
        public string RefreshToken { get; private set; }

        /// <summary>
        /// Using SHA256 to hash the key of our stored value.
        /// </summary>
        private string NvsKey => AuthorizationEndpoint != null 
            ? ComputeSha256Hash($"{new Uri(AuthorizationEndpoint).Host}:{GrantType}:{Scope}:{ClientId}:{ClientSecret}:{Username}:{Password}") 
            : null;

        /// <summary>
        /// Only copies settings; the token properties stay null until one of the SetTokensFrom
        /// methods runs.
        /// </summary>
        public OAuth2Credentials(OAuth2CredentialsSettings oAuth2CredentialsSettings)
        {
            AuthorizationEndpoint = oAuth2CredentialsSettings.AuthorizationEndpoint;
            GrantType = oAuth2CredentialsSettings.GrantType;
            Scope = oAuth2CredentialsSettings.Scope;
            AccessTokenHeader = oAuth2CredentialsSettings.AccessTokenHeader;
            AccessTokenHeaderPrefix = oAuth2CredentialsSettings.AccessTokenHeaderPrefix;
            ClientId = oAuth2CredentialsSettings.ClientId;
            ClientSecret = oAuth2CredentialsSettings.ClientSecret;
            Username = oAuth2CredentialsSettings.Username;
            Password = oAuth2CredentialsSettings.Password;
            AccessTokenResponseField = oAuth2CredentialsSettings.AccessTokenResponseField;
            ExpiresResponseField = oAuth2CredentialsSettings.ExpiresResponseField;
            RefreshTokenResponseField = oAuth2CredentialsSettings.RefreshTokenResponseField;
            SendCredentialsAs = oAuth2CredentialsSettings.SendCredentialsAs;
            UseRefreshTokens = oAuth2CredentialsSettings.UseRefreshTokens;
        }

        /// <summary>
        /// Example: expiry 12:00:20 and now 12:00:00 gives 12:00:20 &lt; 12:00:30, so the token
        /// already counts as expired. The comparison uses local time, matching how the expiry is
        /// set.
        /// </summary>
        public bool HasAccessTokenExpired()
        {
            // If no expiry is given, assume the token will hold indefinitely,
            // otherwise compare the expiration time to now plus 30 seconds.
            return AccessTokenExpiration != null &&
                   AccessTokenExpiration < DateTime.Now.AddSeconds(30);
        }

        /// <summary>
        /// Returns false only when the access token field is absent or json is null. On that path
        /// AccessToken becomes null, while the expiry and refresh token keep their earlier values.
        /// </summary>
        public bool SetTokensFromResponse(JObject json)
        {
            AccessToken = json?.SelectToken("$." + AccessTokenResponseField)?.ToString();
            
            if (AccessToken == null)
            {
                Log.Warning("Could not parse access token from service response.");
                return false;
            }

            var expiresStr = json?.SelectToken("$." + ExpiresResponseField)?.ToString();

            // The expiry must be an integer count of seconds: "3600" gives now plus one hour,
            // while "3600.5", "" or a missing field makes the token non-expiring.
            if (!string.IsNullOrWhiteSpace(expiresStr) && int.TryParse(expiresStr, out var expires))
            {
                AccessTokenExpiration = DateTime.Now.AddSeconds(expires);
                Log.Debug("Fetched new access token valid until {AccessTokenExpirationTs}.", AccessTokenExpiration);
            }
            else
            {
                Log.Debug("Fetched new access token that does not expire.");
                AccessTokenExpiration = null;
            }

            // With refresh tokens off, any refresh token in the response is dropped and the stored
            // value is cleared.
            RefreshToken = UseRefreshTokens ? json?.SelectToken("$." + RefreshTokenResponseField)?.ToString() : null;

            return true;
        }

        /// <summary>
        /// A null argument clears all three token values. UseRefreshTokens becomes true only when
        /// the stored refresh token is non-blank.
        /// </summary>
        public void SetTokensFromStorage(NvsTokens tokens)
        {
            AccessToken = tokens?.AccessToken;
            AccessTokenExpiration = tokens?.Expiration;
            UseRefreshTokens = !string.IsNullOrWhiteSpace(tokens?.RefreshToken);
            RefreshToken = tokens?.RefreshToken;
        }

        /// <summary>
        /// The removal result is discarded, so a missing entry or a null NvsKey (no
        /// AuthorizationEndpoint) is not reported.
        /// </summary>
        public void ClearTokens(Vault vault)
        {
            AccessToken = null;
            AccessTokenExpiration = null;
            RefreshToken = null;
            NamedValueStorageOperations.TryRemoveValueFromNVS(vault, NvsKey, out _, NvsNamespace, NvsValueType);
        }

        /// <summary>
        /// Returns null for a blank stored value or JSON that fails to deserialize. It does not
        /// change this instance; pass the result to SetTokensFromStorage to load it.
        /// </summary>
        public NvsTokens GetTokensFromStorage(Vault vault)
        {
            var value = NamedValueStorageOperations.GetValueFromNVS(vault, NvsKey, NvsNamespace, NvsValueType);
            if (!string.IsNullOrWhiteSpace(value)) return TryDeserializeNvsValue(value);
            return null;
        }

        /// <summary>
        /// The storage key hashes host, grant type, scope, client, user and password, so changing
        /// any of them makes the earlier entry unreachable.
        /// </summary>
        public void StoreAccessTokenToNvs(Vault vault)
        {
            var accessTokens = new NvsTokens
            {
                AccessToken = AccessToken,
                Expiration = AccessTokenExpiration,
                RefreshToken = UseRefreshTokens ? RefreshToken : null
            };

            // The success flag of the write is ignored.
            NamedValueStorageOperations.TrySetValueToNVS(vault,
                NvsKey, JsonConvert.SerializeObject(accessTokens), NvsNamespace, NvsValueType);
            // The sweep runs over every entry in the namespace, including entries written for
            // other credential sets.
            TryDeleteExpiredNvsItems(vault);
        }

        private static void TryDeleteExpiredNvsItems(Vault vault)
        {
            try
            {
                DeleteExpiredNvsItems(vault);
            }
            catch (Exception)
            {
                // Ignored as internal method contains cleanup logic
            }
        }

        /// <summary>
        /// A null result from storage is treated as an empty list.
        /// </summary>
        private static void DeleteExpiredNvsItems(Vault vault)
        {
            var values = NamedValueStorageOperations.GetValuesFromNVS(vault, NvsNamespace, NvsValueType);
            foreach (var item in values ?? new KeyValuePair<string, string>[] { })
            {
                TryDeleteExpiredNvsItem(vault, item);
            }
        }
        /// <summary>
        /// Removes an entry whose value cannot be deserialized or whose expiry has passed. Entries
        /// without an expiry are kept, and there is no 30-second margin here, unlike
        /// HasAccessTokenExpired.
        /// </summary>
        private static void TryDeleteExpiredNvsItem(Vault vault, KeyValuePair<string, string> item)
        {
            try
            {
                var tokens = TryDeserializeNvsValue(item.Value);
                if (tokens == null)
                {
                    Log.Debug("NVS value with key {OAuthNvsKey} is not valid.", item.Key);
                }
                else if (tokens.Expiration != null && tokens.Expiration.Value < DateTime.Now)
                {
                    Log.Debug("Access key stored under key {OAuthNvsKey} has expired.", item.Key);
                }
                else
                {
                    return;
                }
                NamedValueStorageOperations.TryRemoveValueFromNVS(vault, item.Key, out _, NvsNamespace, NvsValueType);
            }
            catch (Exception)
            {
                // Ignored as internal method contains cleanup logic
            }
        }

        /// <summary>
        /// Returns null for null input, malformed JSON, or the JSON literal null.
        /// </summary>
        private static NvsTokens TryDeserializeNvsValue(string value)
        {
            try
            {
                if (value == null)
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<NvsTokens>(value);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for blank input; otherwise returns the lowercase hex form of the UTF-8
        /// bytes' SHA-256 digest.
        /// </summary>
        private static string ComputeSha256Hash(string rawData)
        {
            if (string.IsNullOrWhiteSpace(rawData))
            {
                return null;
            }

            using (var sha256Hash = SHA256.Create())
            {
                byte[] bytes = sha256Hash?.ComputeHash(Encoding.UTF8.GetBytes(rawData));
                if (bytes == null)
                    return null;

                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // "x2" writes each byte as two lowercase hex digits, so the 32-byte digest
                    // becomes a 64-character string.
                    builder.Append(bytes[i].ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }

    /// <summary>
    /// Serialized with Json.NET as the stored value; the public parameterless constructor lets
    /// deserialization create it.
    /// </summary>
    public class NvsTokens
    {
        public string AccessToken { get; set; }
        public DateTime? Expiration { get; set; }
        public string RefreshToken { get; set; }

        public NvsTokens()
        {
        }
    }
}
