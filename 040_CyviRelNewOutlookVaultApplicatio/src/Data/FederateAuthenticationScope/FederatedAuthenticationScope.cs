using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyviRel.NewOutlook.VaultApplication.Data.FederateAuthenticationScope
{
    /// <summary>
    /// A federated authentication scope of the server's settings, as stored in named-value storage
    /// as JSON: the identity provider configurations the clients of the scope may sign in with.
    /// </summary>
    public class FederatedAuthenticationScope
    {
        public List<Configuration> Configurations { get; set; } = new List<Configuration>();
    }

    /// <summary>
    /// One identity provider configuration of a scope. Equal when name and settings are equal.
    /// </summary>
    public class Configuration
    {
        public string Name { get; set; }

        public string Protocol { get; set; } = "OAuth 2.0";

        public Settings Settings { get; set; } = new Settings();

        public override bool Equals(object obj)
        {
            return obj is Configuration other && Name == other.Name
                && JsonConvert.SerializeObject(Settings) == JsonConvert.SerializeObject(other.Settings);
        }

        public override int GetHashCode() => (Name ?? "").GetHashCode();
    }

    public class Settings
    {
        public ClientSettings Client { get; set; } = new ClientSettings();

        public ServerSettings Server { get; set; } = new ServerSettings();
    }

    public class ClientSettings
    {
        public string DisplayName { get; set; }
        public string ClientID { get; set; }
        public string AuthorizationEndpoint { get; set; }
        public string TokenEndpoint { get; set; }
        public string LogoutEndpoint { get; set; }
        public string RedirectURIs { get; set; } = "http://localhost";
        public string Scope { get; set; } = "openid offline_access";
    }

    public class ServerSettings
    {
        public string IdentityProviderMetadata { get; set; }
        public string Audience { get; set; }
        public string UserIdentifierClaim { get; set; } = "preferred_username";
    }

    /// <summary>
    /// Defaults for a new Outlook scope and for its Entra ID and OpenAM configurations; the
    /// endpoints are filled in by the caller.
    /// </summary>
    public class FederatedAuthenticationScopeTemplate
    {
        public FederatedAuthenticationScope Template { get; } = new FederatedAuthenticationScope();

        public Configuration EntraIdConfiguration { get; } = new Configuration { Name = "Entra ID" };

        public Configuration OpenAmConfiguration { get; } = new Configuration
        {
            Name = "OpenAM",
            Settings = new Settings { Server = new ServerSettings { UserIdentifierClaim = "sub" } }
        };
    }
}
