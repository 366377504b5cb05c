using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Mail.Tests
{
	/// <summary>The mail source JSON the importer hands to the plug-in.</summary>
	static class MailSourceJson
	{
		public static string Exchange( string mailboxFolder, string clientId, string tenantId, byte[] tokenCache, string proxy = "", string secret = "secret-value" ) => new JObject
		{
			[ "mailProtocol" ] = 4,
			[ "mailServer" ] = "outlook.office365.com",
			[ "mailboxFolder" ] = mailboxFolder,
			[ "mailSourceAuthType" ] = 2,
			[ "mailSourceOauth2" ] = new JObject
			{
				[ "type" ] = 1,
				[ "configuration" ] = new JObject { [ "client_id" ] = clientId, [ "tenant_id" ] = tenantId, [ "client_secret" ] = secret }.ToString(),
				[ "tokenCache" ] = new JObject { [ "base64" ] = Convert.ToBase64String( tokenCache ?? new byte[ 0 ] ) },
				[ "proxyAddress" ] = proxy
			}
		}.ToString();

		/// <summary>An app token cache (MSAL V3 format) holding one access token for the Graph scope.</summary>
		public static byte[] MsalAppCache( string clientId, string tenantId, string accessToken, TimeSpan validFor )
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			long expires = now + (long)validFor.TotalSeconds;
			var target = "https://graph.microsoft.com/.default";
			var key = $"-login.microsoftonline.com-accesstoken-{clientId}-{tenantId}-{target}".ToLowerInvariant();
			var cache = new JObject
			{
				[ "AccessToken" ] = new JObject
				{
					[ key ] = new JObject
					{
						[ "home_account_id" ] = "",
						[ "environment" ] = "login.microsoftonline.com",
						[ "client_id" ] = clientId,
						[ "secret" ] = accessToken,
						[ "credential_type" ] = "AccessToken",
						[ "realm" ] = tenantId,
						[ "target" ] = target,
						[ "cached_at" ] = now.ToString(),
						[ "expires_on" ] = expires.ToString(),
						[ "extended_expires_on" ] = expires.ToString(),
						[ "token_type" ] = "Bearer"
					}
				},
				[ "RefreshToken" ] = new JObject(),
				[ "IdToken" ] = new JObject(),
				[ "Account" ] = new JObject(),
				[ "AppMetadata" ] = new JObject()
			};
			return Encoding.UTF8.GetBytes( cache.ToString() );
		}
	}
}
