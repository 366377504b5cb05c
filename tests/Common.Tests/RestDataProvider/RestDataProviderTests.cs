using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Fenleno.RestDataProvider;
using Fenleno.RestDataProvider.Credentials;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.Tests.Common.RestDataProvider
{
    public class RestDataProviderTests
    {
        /// <summary>
        /// The storage namespace where the provider keeps OAuth tokens; the tests inspect it
        /// directly.
        /// </summary>
        const string NvsNamespace = "Fenleno.RestObjectTypeConnector.OAuth";

        /// <summary>The caller's part: a data provider that reads JSON items, or XML items as JSON.</summary>
        class ItemsProvider : DataProvider
        {
            public ItemsProvider(Vault vault, DataFormat format, DataProviderEndpoints read, DataProviderEndpoint insert = null,
                DataProviderEndpoint update = null, DataProviderEndpoint delete = null, ICredentials basic = null,
                ApiKeyCredentials apiKey = null, OAuth2Credentials oAuth2 = null)
                : base(null, vault, format, new DatProviderXmlFormatSettings("item", "item"), read, insert, update, delete, basic, apiKey, oAuth2)
            {
            }

            /// <summary>
            /// omitRootObject drops the item element's name, so
            /// &lt;item&gt;&lt;name&gt;One&lt;/name&gt;&lt;/item&gt; becomes {"name":"One"}.
            /// </summary>
            protected override IEnumerable<JObject> ParseItems(IEnumerable<string> items)
            {
                return items.Select(item => DataFormat == DataFormat.Json
                    ? JObject.Parse(item)
                    : JObject.Parse(JsonConvert.SerializeXNode(XElement.Parse(item), Formatting.None, true)));
            }
        }

        /// <summary>
        /// Giving a path turns on item selection by that path; no variables means one empty
        /// variable set.
        /// </summary>
        static DataProviderEndpoints Read(string url, KeyValuePair<string, string>? page = null, string path = null, IEnumerable<Dictionary<string, string>> variables = null)
        {
            return new DataProviderEndpoints("GET", null, new[] { url }, variables ?? new Dictionary<string, string>[0], null, page, null, path != null, path);
        }

        /// <summary>
        /// A client-credentials configuration whose secret is sent in the request body and whose
        /// token goes out as "Authorization: Bearer".
        /// </summary>
        static OAuth2Credentials OAuth(string tokenUrl, string clientId, bool refresh = false)
        {
            return new OAuth2Credentials(new OAuth2CredentialsSettings(tokenUrl, "client_credentials", "read",
                (clientId, "secret"), (null, null), ("access_token", "expires_in", "refresh_token"), ("Authorization", "Bearer"),
                OAuth2Credentials.CredentialsLocation.RequestBody, refresh));
        }

        /// <summary>
        /// Returns the raw, still-escaped value, or null when the parameter is absent.
        /// </summary>
        static string Query(LocalHttpServer.Request request, string name)
        {
            var query = request.PathAndQuery.Contains("?") ? request.PathAndQuery.Substring(request.PathAndQuery.IndexOf('?') + 1) : "";
            return query.Split('&').Select(p => p.Split('=')).Where(p => p[0] == name).Select(p => p[1]).FirstOrDefault();
        }

        [Fact]
        public void ReadsAllPagesOfEveryUrlVariableSetWithJsonPath()
        {
            using (var server = new LocalHttpServer(r =>
            {
                var page = int.Parse(Query(r, "page"));
                var area = r.PathAndQuery.Split('/')[1];
                // Pages 1 and 2 hold one item each and page 3 is empty, ending the paging: 2 areas
                // × 3 pages = 6 requests.
                var items = page <= 2 ? new JArray(new JObject { ["name"] = area + page }) : new JArray();
                return (200, new JObject { ["data"] = items }.ToString(), null);
            }))
            using (var provider = new ItemsProvider(new Vault(), DataFormat.Json,
                Read(server.Url + "/@area/items", new KeyValuePair<string, string>("page", "1"), "$.data[*]",
                    new[] { new Dictionary<string, string> { ["area"] = "north" }, new Dictionary<string, string> { ["area"] = "south" } })))
            {
                var items = provider.GetAll().ToList();

                Assert.Equal(new[] { "north1", "north2", "south1", "south2" }, items.Select(i => (string)i.Body["name"]).OrderBy(n => n).ToArray());
                // Each item keeps the variable set that produced it.
                Assert.All(items, i => Assert.StartsWith(i.UrlVariables["area"], (string)i.Body["name"]));
                Assert.Equal(6, server.Requests.Count);
            }
        }

        [Fact]
        public void ReadStopsOnErrorOrContinuesWhenAskedAndRespectsThePageCap()
        {
            using (var server = new LocalHttpServer(r => Query(r, "page") == "2" ? (500, "boom", null) : (200, "{\"data\":[{\"n\":" + Query(r, "page") + "}]}", null)))
            {
                var page = new KeyValuePair<string, string>("page", "1");
                using (var failing = new ItemsProvider(new Vault(), DataFormat.Json, Read(server.Url + "/items", page, "$.data[*]")))
                {
                    // By default one failed page fails the whole read and leaves the result null.
                    Assert.False(failing.TryGetAll(out var none));
                    Assert.Null(none);
                }

                // The last two arguments continue past errors and cap paging at 4: page 2 fails,
                // pages 1, 3 and 4 give items, and page 5 is never asked for, since the server
                // never sends an empty page.
                var continuing = new DataProviderEndpoints("GET", null, new[] { server.Url + "/items" }, new Dictionary<string, string>[0], null, page, null, true, "$.data[*]", true, 4);
                using (var provider = new ItemsProvider(new Vault(), DataFormat.Json, continuing))
                {
                    Assert.Equal(new[] { 1, 3, 4 }, provider.GetAll().Select(i => (int)i.Body["n"]).OrderBy(n => n).ToArray());
                }
            }
        }

        [Fact]
        public void QueryParameterValuesWithReservedCharactersReachTheServerWhole()
        {
            // The server unescapes q once and echoes it; an unescaped "&" would cut the value at
            // "R".
            using (var server = new LocalHttpServer(r => (200, new JObject { ["q"] = Uri.UnescapeDataString(Query(r, "q")) }.ToString(), null)))
            using (var provider = new ItemsProvider(new Vault(), DataFormat.Json, new DataProviderEndpoints("GET", null, new[] { server.Url + "/search" },
                new Dictionary<string, string>[0], new[] { new KeyValuePair<string, string>("q", "R&D = 1+1") }, null, null)))
            {
                // Without a path the whole response is the single item.
                Assert.Equal("R&D = 1+1", (string)provider.GetAll().Single().Body["q"]);
            }
        }

        [Fact]
        public void InsertsUpdatesAndDeletesItems()
        {
            using (var server = new LocalHttpServer(r => r.Method == "POST" ? (201, "{\"result\":{\"id\":\"17\"}}", null) : (204, "", null)))
            using (var provider = new ItemsProvider(new Vault(), DataFormat.Json, null,
                new DataProviderEndpoint("POST", null, server.Url + "/items/", null, null, true, "$.result.id"),
                new DataProviderEndpoint("PUT", null, server.Url + "/items", null, null),
                new DataProviderEndpoint("DELETE", null, server.Url + "/items", null, null)))
            {
                var id = provider.Insert(new JObject { ["name"] = "Alpha" });
                provider.Update(id, new JObject { ["name"] = "Beta" });
                provider.Delete(id);

                Assert.Equal("17", id);
                var requests = server.Requests;
                // Update and delete append the id as a path segment: "/items" becomes "/items/17".
                Assert.Equal(new[] { "POST /items", "PUT /items/17", "DELETE /items/17" }, requests.Select(r => r.Method + " " + r.PathAndQuery).ToArray());
                Assert.Equal("Alpha", (string)JObject.Parse(requests[0].Body)["name"]);
                Assert.StartsWith("application/json", requests[1].ContentType);
                Assert.Equal("Beta", (string)JObject.Parse(requests[1].Body)["name"]);
                Assert.Throws<NotSupportedException>(() => provider.GetAll());
            }
        }

        [Fact]
        public void ReadsAndWritesXmlWithXPath()
        {
            using (var server = new LocalHttpServer(r => r.Method == "GET"
                ? (200, "<r:list xmlns:r=\"urn:r\"><r:item><name>One</name></r:item><r:item><name>Two</name></r:item></r:list>", "application/xml")
                : (200, "<created><id>5</id></created>", "application/xml")))
            using (var provider = new ItemsProvider(new Vault(), DataFormat.Xml, Read(server.Url + "/list", path: "//r:item"),
                new DataProviderEndpoint("POST", null, server.Url + "/list", null, null, true, "/created/id/text()")))
            {
                Assert.Equal(new[] { "One", "Two" }, provider.GetAll().Select(i => (string)i.Body["name"]).OrderBy(n => n).ToArray());

                // The array becomes repeated <tag> elements under a root named "item".
                Assert.Equal("5", provider.Insert(new JObject { ["name"] = "Three", ["tag"] = new JArray("a", "b") }));
                var body = XElement.Parse(server.Requests.Last().Body);
                Assert.Equal("item", body.Name.LocalName);
                Assert.Equal(new[] { "a", "b" }, body.Elements("tag").Select(e => e.Value).ToArray());
            }
        }

        [Fact]
        public void SendsApiKeyAndBasicCredentials()
        {
            using (var server = new LocalHttpServer(r =>
            {
                var basic = r.Headers["Authorization"];
                if (r.PathAndQuery.StartsWith("/basic") && basic != "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("ann:pw")))
                    return (401, "", null);
                if (r.PathAndQuery.StartsWith("/key") && r.Headers["X-Api-Key"] != "k-1")
                    return (403, "", null);
                return (200, "{\"ok\":true}", null);
            }))
            {
                using (var keyed = new ItemsProvider(new Vault(), DataFormat.Json, Read(server.Url + "/key"), apiKey: new ApiKeyCredentials("X-Api-Key", "k-1")))
                    Assert.True((bool)keyed.GetAll().Single().Body["ok"]);
                using (var basic = new ItemsProvider(new Vault(), DataFormat.Json, Read(server.Url + "/basic"), basic: new NetworkCredential("ann", "pw")))
                    Assert.True((bool)basic.GetAll().Single().Body["ok"]);
                // Without the key the server answers 403 and the read reports failure.
                using (var anonymous = new ItemsProvider(new Vault(), DataFormat.Json, Read(server.Url + "/key")))
                    Assert.False(anonymous.TryGetAll(out _));
            }
        }

        [Fact]
        public void OAuth2TokenIsFetchedCachedRefreshedAndClearedOn401()
        {
            // Counts token requests; each token is numbered by it.
            var issued = 0;
            var revoked = new HashSet<string>();
            using (var server = new LocalHttpServer(r =>
            {
                if (r.PathAndQuery == "/token")
                {
                    issued++;
                    var form = r.Body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
                    var refreshed = form["grant_type"] == "refresh_token";
                    // Tokens from the client-credentials grant expire at once (inside the 30 s margin).
                    return (200, new JObject { ["access_token"] = (refreshed ? "r" : "t") + issued, ["expires_in"] = refreshed ? 3600 : 5, ["refresh_token"] = "rt" + issued }.ToString(), null);
                }
                var token = (r.Headers["Authorization"] ?? "").Replace("Bearer ", "");
                // An empty or revoked token gets 401.
                return revoked.Contains(token) || token == "" ? (401, "", null) : (200, "{\"token\":\"" + token + "\"}", null);
            }))
            {
                var vault = new Vault();
                using (var provider = new ItemsProvider(vault, DataFormat.Json, Read(server.Url + "/data"), oAuth2: OAuth(server.Url + "/token", "app", refresh: true)))
                {
                    // First read: direct grant; second: the short-lived token is refreshed with the refresh token.
                    Assert.Equal("t1", (string)provider.GetAll().Single().Body["token"]);
                    // The 5 s token counts as expired, so the refresh token is used: "r2" is the
                    // second issue; the next read reuses it.
                    Assert.Equal("r2", (string)provider.GetAll().Single().Body["token"]);
                    Assert.Equal("r2", (string)provider.GetAll().Single().Body["token"]);
                    Assert.Equal(2, issued);
                }

                // A new provider over the same vault takes the token from named-value storage.
                var stored = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, NvsNamespace);
                Assert.Equal(1, stored.Count);
                using (var provider = new ItemsProvider(vault, DataFormat.Json, Read(server.Url + "/data"), oAuth2: OAuth(server.Url + "/token", "app", refresh: true)))
                {
                    Assert.Equal("r2", (string)provider.GetAll().Single().Body["token"]);
                    Assert.Equal(2, issued);

                    // A 401 clears the tokens in memory and in storage; the next read gets a new one.
                    revoked.Add("r2");
                    // The 401 clears the refresh token too, so "t3" comes from a new direct grant.
                    Assert.False(provider.TryGetAll(out _));
                    Assert.Equal(0, vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, NvsNamespace).Count);
                    Assert.Equal("t3", (string)provider.GetAll().Single().Body["token"]);
                }
            }
        }

        [Fact]
        public void OAuth2StorageKeepsOtherConfigurationsAndSweepsExpiredTokens()
        {
            using (var server = new LocalHttpServer(r => r.PathAndQuery == "/token"
                ? (200, "{\"access_token\":\"tok-" + r.Body.GetHashCode() + "\"}", null)
                : (r.PathAndQuery == "/denied" ? 401 : 200, "{}", null)))
            {
                var vault = new Vault();
                var expired = new NamedValues();
                // Expired a day ago, so the first save removes it; the one entry left is the new
                // token.
                expired["stale"] = JsonConvert.SerializeObject(new NvsTokens { AccessToken = "old", Expiration = DateTime.Now.AddDays(-1) });
                vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFConfigurationValue, NvsNamespace, expired);

                using (var first = new ItemsProvider(vault, DataFormat.Json, Read(server.Url + "/data"), oAuth2: OAuth(server.Url + "/token", "one")))
                    first.GetAll();
                var names = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, NvsNamespace);
                Assert.False(names.Contains("stale"));
                Assert.Equal(1, names.Count);

                using (var second = new ItemsProvider(vault, DataFormat.Json, Read(server.Url + "/denied"), oAuth2: OAuth(server.Url + "/token", "two")))
                    Assert.False(second.TryGetAll(out _));
                // The 401 of the second configuration leaves the first one's token in place.
                Assert.Equal(1, vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, NvsNamespace).Count);
            }
        }
    }
}
