/*
 * Posts caller-supplied content to an OAuth token endpoint and turns the JSON reply into an access
 * token and a refresh token. The response text is read first and the status is checked afterwards.
 * A 401, or a 400 carrying invalid_grant with one specific error code, becomes
 * AuthenticationFailedException; other failures are logged and rethrown unchanged. On success, the
 * access_token and refresh_token fields are wrapped, and the refresh token is stamped with the
 * current UTC time.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Core.Adaptors.Other;
using Newtonsoft.Json;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    public class AccessTokenCollector : ITokenCollector
    {
        /// <summary>
        /// Property names match the JSON keys exactly, so Newtonsoft binds them without attributes.
        /// </summary>
        private class ErrorResponse
        {
            public string error { get; set; }
            public string error_description { get; set; }
            public string[] error_codes { get; set; }
        }

        /// <summary>
        /// Only access_token and refresh_token are used below; the other fields are bound but not
        /// read.
        /// </summary>
        private class RefreshResponse
        {
            public string access_token { get; set; }

            public string expires_in { get; set; }

            public string expires_on { get; set; }

            public string not_before { get; set; }

            public string resource { get; set; }

            public string token_type { get; set; }
            public string refresh_token { get; set; }
        }

        private IHttpHandler _httpClient;

        public AccessTokenCollector(IHttpHandler httpClient)
        {
            _httpClient = httpClient;
        }

        public Tuple<AccessToken, RefreshToken> GetAccessToken(HttpContent httpContent, string tokenEndpoint)
        {
            MfLog.Trace("Try to get new access token.");
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint);
            httpRequestMessage.Content = httpContent;
            // Blocking send through the injected handler; the caller supplies the whole request
            // body, so this class knows only the endpoint.
            var httpResponseMessage = _httpClient.Send(httpRequestMessage);
            // Read before the status check, which disposes the content of a failed response.
            var responseText = httpResponseMessage.Content.ReadAsStringAsync().Result;

            try
            {
                httpResponseMessage.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException httpRequestException)
            {
                MfLog.Debug("HttpRequestException: Endpoint:" + tokenEndpoint + "; Message: " + httpRequestException.Message + "; Error stack: " + httpRequestException.StackTrace);
                if (httpResponseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new AuthenticationFailedException("Authentication failed. This is probably because your OAuth refresh token has expired. Please log out of the external repository and log in again to get a new refresh token.", httpRequestException);
                }

                if (httpResponseMessage.StatusCode == HttpStatusCode.BadRequest)
                {
                    // A 400 maps to an authentication failure only when the body deserializes to
                    // invalid_grant and its error_codes include 50173; the server's description
                    // becomes the message. Any other 400 falls through to the rethrow.
                    var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(responseText);
                    if (errorResponse != null &&
                        errorResponse.error == "invalid_grant" &&
                        errorResponse.error_codes.Contains("50173"))
                    {
                        throw new AuthenticationFailedException(errorResponse.error_description, httpRequestException);
                    }
                }

                // Rethrows the original HttpRequestException with its stack intact.
                throw;
            }
            catch (System.Exception ex)
            {
                // Exceptions thrown from the sibling catch above do not reach this one; it logs
                // any other failure from EnsureSuccessStatusCode and rethrows it.
                MfLog.Debug("Exception: message: " + ex.Message + "; Error stack: " + ex.StackTrace);
                throw;
            }

            MfLog.Trace("Succesful response. Start parsing.");
            var refreshResponse = JsonConvert.DeserializeObject<RefreshResponse>(responseText);
         
            // Both token constructors throw when their field is null or empty, so a success reply
            // missing either token fails here.
            var accessToken = new AccessToken(refreshResponse.access_token);
            // The issue time is the local receipt time in UTC, not a value taken from the
            // response.
            var refreshToken = new RefreshToken(refreshResponse.refresh_token, System.DateTime.UtcNow);
            return System.Tuple.Create(accessToken, refreshToken);
        }
    }
}
