/*
 * Holds a refresh token string with the time it was issued. A null or empty string is rejected
 * with AuthenticationFailedException, so every instance carries a non-empty token.
 */
using System;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    public class RefreshToken
    {
        public string Data { get; }

        /// <summary>
        /// Set by the caller; AccessTokenCollector passes the UTC time at which it received the
        /// reply.
        /// </summary>
        public DateTime IssuredTime { get; }

        public RefreshToken(string data, DateTime issuredTime)
        {
            if (string.IsNullOrEmpty(data))
            {
                throw new AuthenticationFailedException("data");
            }

            this.Data = data;
            this.IssuredTime = issuredTime;
        }
    }
}
