/*
 * Shortens access tokens, refresh tokens and authorization codes into short excerpts for logging.
 * Null or empty input is returned unchanged. The excerpt is part of the third dot-separated
 * segment, and input with fewer than three segments is replaced by fixed placeholder text.
 */
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Newtonsoft.Json;
using TokenHelper = Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper;
using System;

namespace Mfiles.SharePoint.Connector.Core.HelperClasses
{
    public static class LoggingHelper
    {
        public static string PrepareAccessToken(string accessToken)
        {

            if (string.IsNullOrEmpty(accessToken))
                return accessToken;

            string[] tokenParts = accessToken.Split('.');

            // Input with fewer than three dot-separated segments is never excerpted, and only the
            // placeholder is returned.
            if (tokenParts.Length < 3)
                return "access token for logging";

            // At most half the third segment is kept, capped at 20 characters. For example, a
            // 50-character segment gives min(25, 20) = 20, and a 10-character segment gives 5.
            int subLength = Math.Min(tokenParts[2].Length / 2, 20);

            return tokenParts[2].Substring(0, subLength);
        }

        public static string PrepareRefreshToken(string refreshToken)
        {
            if (string.IsNullOrEmpty(refreshToken))
                return refreshToken;

            // Deserialization errors are marked as handled, so malformed JSON does not throw and
            // leads to the plain-text fallback instead.
            JsonSerializerSettings deserializationSettings = new JsonSerializerSettings()
            {
                Error = (sender, args) =>
               {
                   args.ErrorContext.Handled = true;
               }
            };

            TokenHelper.RefreshToken refreshTokenObject = JsonConvert.DeserializeObject<TokenHelper.RefreshToken>(refreshToken, deserializationSettings);

            // If the text does not deserialize into a RefreshToken object, it is excerpted
            // directly with the 60-character cap, and a null result becomes an empty string.
            if (refreshTokenObject == null)
            {
                return GetSubtext(refreshToken, 60, "refresh token for logging") ?? "";
            }
            return PrepareRefreshToken(refreshTokenObject);
        }

        public static string PrepareRefreshToken(TokenHelper.RefreshToken refreshToken)
        {
            if (refreshToken == null)
                return null;

            string subtext = GetSubtext(refreshToken.Data, 60, "refresh token for logging");

            // The result combines a "JSON" prefix, the excerpt of Data and the issued time, so
            // logs show which form was parsed.
            return $"JSON {subtext} {refreshToken.IssuredTime.ToString()}";
        }

        public static string PrepareAuthorizationCode(string authorizationCode)
        {
            if (string.IsNullOrEmpty(authorizationCode))
                return authorizationCode;

            return GetSubtext(authorizationCode, 60, "authorization code for logging");
        }

        /// <summary>
        /// This works like the access-token logic, but with a caller-chosen cap and placeholder.
        /// For example, with a cap of 60, a 200-character third segment gives min(100, 60) = 60
        /// characters.
        /// </summary>
        private static string GetSubtext(string text, int length, string defaultText)
        {
            string[] tokenParts = text.Split('.');

            if (tokenParts.Length < 3)
                return defaultText;

            int subLength = Math.Min(tokenParts[2].Length / 2, length);

            return tokenParts[2].Substring(0, subLength);
        }
    }
}
