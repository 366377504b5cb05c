/*
 * Holds raw token data alongside an expiration time and claims, with Decode as an explicit call
 * separate from reading these properties.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    public interface IDecodedJWTToken
    {
        string Data { get; }

        DateTime ExpirationTime { get; }

        IEnumerable<Claim> Claims { get; }

        void Decode();
    }
}
