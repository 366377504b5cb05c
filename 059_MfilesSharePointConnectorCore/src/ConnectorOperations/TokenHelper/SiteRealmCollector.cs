using System;
using System.Net;
using CyviRel.Logging;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    /// <summary>
    /// Gets the tenant realm, either from configuration or by probing the site, and caches it once
    /// found.
    /// </summary>
    public class SiteRealmCollector : ISiteRealmCollector
    {
        private string _siteRealm;
        private string _siteUrl;

        public SiteRealmCollector(string configuredSiteRealm, string siteUrl)
        {
            if (!string.IsNullOrEmpty(configuredSiteRealm))
            {
                _siteRealm = configuredSiteRealm;
            }

            _siteUrl = siteUrl;
        }

        public string GetSiteRealm()
        {
            if (!string.IsNullOrEmpty(_siteRealm))
            {
                return _siteRealm;
            }

            // The probe is expected to fail with a 401, and the realm is read from the header of
            // that error response.
            WebRequest request = WebRequest.Create(new Uri(_siteUrl, UriKind.Absolute).ToString().TrimEnd('/') + "/_vti_bin/client.svc");
            //Must add empty Authorization Bearer {token} to the request header for getting WWW-Authenticate in the request response header.
            request.Headers.Add("Authorization: Bearer ");
            try
            {
                using (request.GetResponse())
                {
                }

                // Should never reach to here.
            }
            catch (WebException webException)
            {
                // Any other WebException also ends up here, and a null result makes the code below
                // throw.
                _siteRealm = ParseSiteRealmFromWebException(webException);
            }

            if (string.IsNullOrEmpty(_siteRealm))
            {
                throw new Exception("M-Files can't get the site realm information from SharePoint.");
            }

            return _siteRealm;
        }

        private string ParseSiteRealmFromWebException(WebException webException)
        {
            string siteRealm = null;
            if (webException.Response == null)
            {
                return siteRealm;
            }
            var authenticationHeader = webException.Response.Headers["WWW-Authenticate"];
            if (string.IsNullOrEmpty(authenticationHeader))
            {
                return siteRealm;
            }
            // The root cause why we get SiteRealm by this way is that Azure AD does not provide API to get SiteRealm of a specified site.
            // So we can only get SiteRealm by inferring.
            const string SITE_REALM_PREFIX = "Bearer realm=\"";
            int realmIndex = authenticationHeader.IndexOf(SITE_REALM_PREFIX, StringComparison.Ordinal);
            if (realmIndex < 0)
            {
                return siteRealm;
            }
            int realmStartIndex = realmIndex + SITE_REALM_PREFIX.Length;
            // The realm is taken as the 36 characters of a hyphenated GUID right after the prefix.
            if (authenticationHeader.Length >= realmStartIndex + 36)
            {
                const int LENGTH_OF_SITE_REALM = 36;
                siteRealm = authenticationHeader.Substring(realmStartIndex, LENGTH_OF_SITE_REALM);
                Guid siteRealmGuid;
                // To verify if the inferred value is really SiteRealm
                if (!Guid.TryParse(siteRealm, out siteRealmGuid))
                {
                    siteRealm = null;
                }
            }

            return siteRealm;
        }
    }
}
