/*
 * Holds a raw JWT access token string and, once Decode is called, its expiry time in UTC and its
 * claims. Until Decode runs, ExpirationTime keeps its default value and Claims stays null.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    public class AccessToken : IDecodedJWTToken
    {
        public string Data { get; }

        public DateTime ExpirationTime { get; private set; }

        public IEnumerable<Claim> Claims { get; private set; }

        public AccessToken(string data)
        {
            // Both null and empty strings are rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException("data");
            }

            Data = data;
        }

        public void Decode()
        {
            try
            {
                // The constructor only decodes the compact token and does not check its signature;
                // any parse error is rethrown as AuthenticationFailedException.
                JwtSecurityToken token = new JwtSecurityToken(Data);
                ExpirationTime = token.ValidTo.ToUniversalTime();
                Claims = token.Claims;
            }
            catch (Exception e)
            {
                throw new AuthenticationFailedException(e);
            }
        }
    }
}
