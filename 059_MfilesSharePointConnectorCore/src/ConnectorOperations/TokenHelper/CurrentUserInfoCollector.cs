/*
 * Asks a SharePoint site's REST endpoint for the current user, using a bearer access token, and
 * returns that user's Azure AD object id and principal name. One static HttpClient serves every
 * call, and a static lock means concurrent callers wait for each other's request. The object id is
 * returned as a lowercase, hyphenated GUID string.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.Common;
using CyviRel.Logging;
using Newtonsoft.Json;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    public class CurrentUserInfoCollector
    {
        /// <summary>
        /// JSON shape of the reply, limited to the two fields requested through $select.
        /// </summary>
        private class UserOData
        {
            [JsonProperty("AadObjectId")]
            public ObjectId AadObjectId { get; set; }
            [JsonProperty("UserPrincipalName")]
            public string UserPrincipalName { get; set; }

            public class ObjectId
            {
                [JsonProperty("NameId")]
                public Guid NameId { get; set; }
            }
        }

        /// <summary>
        /// Created once and reused for all calls rather than built per request.
        /// </summary>
        private static HttpClient httpClient = new HttpClient();

        private static object sync = new object();

        /// <summary>
        /// Gets the user identity from the sharepoint.
        /// There is an API for getting this in Sharepoint, which this new site / site collection uses.
        /// </summary>
        /// <param name="siteUrl">Absolute SharePoint site URL, example: https://{tenant}.sharepoint.com/sites/TeamSite</param>
        /// <param name="accessToken"></param>
        /// <param name="userId">User's Azure AD object id</param>
        /// <param name="username">User's principal name</param>
        public static void GetUserIdentityAndName(string siteUrl, string accessToken, out string userId, out string username)
        {
            userId = null;
            username = null;
            lock (sync)
            {
                // Setting Port to -1 makes UriBuilder leave the port out of the URL, so the
                // scheme's default port is never written explicitly.
                UriBuilder completeUrl = new UriBuilder(siteUrl + "/_api/web/currentuser")
                {
                    Port = -1
                };
                // Merges $select into any existing query so that only these two fields come back.
                var exprs = HttpUtility.ParseQueryString(completeUrl.Query);
                exprs["$select"] = "UserPrincipalName,AadObjectId";
                completeUrl.Query = exprs.ToString();

                string url = completeUrl.ToString();
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("Accept", "application/json");
                request.Headers.Authorization = new AuthenticationHeaderValue("bearer", accessToken);

                HttpResponseMessage response = httpClient.SendAsync(request).Result;

                // A non-success status throws HttpRequestException before any parsing takes place.
                response.EnsureSuccessStatusCode();

                UserOData userData = JsonConvert.DeserializeObject<UserOData>(response.Content.ReadAsStringAsync().Result);
            
                // The "D" format gives hyphenated groups, for example
                // 3f2504e0-4f89-11d3-9a0c-0305e82c3301, and is then forced to lower case.
                userId = userData.AadObjectId.NameId.ToString("D").ToLowerInvariant();
                username = userData.UserPrincipalName;
            }
        }
    }
}
