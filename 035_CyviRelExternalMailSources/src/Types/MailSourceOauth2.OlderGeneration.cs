/*
 * OAuth2 settings carried inside a MailSource that map to its "Oauth2" JSON object. The strings
 * and TokenCache start non-null, and secrets are stored in the vault by default.
 */
using CyviRel.ExternalMailSources.Types;

namespace CyviRel.ExternalMailSources.Types
{
	public class MailSourceOauth2
	{
		public MailSourceOauth2Type OAuth2Service = MailSourceOauth2Type.Unknown;
		public string ClientId = "";
		public string Secret = "";
		public string AppPassword = "";
		public MailSourceOauth2Status Status = MailSourceOauth2Status.Unknown;
		public string Code = "";
		public bool StoreSecretsInVault = true;
		public TokenCache TokenCache = new TokenCache();
		public int Dummy;
	}
}
