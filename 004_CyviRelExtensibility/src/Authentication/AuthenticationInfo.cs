using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace CyviRel.Extensibility.Authentication
{
    /// <summary>
    /// Represents a "Basic" authentication type.
    /// </summary>
    [Serializable]
    public class BasicAuthenticationInfo : AuthenticationInfo
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">The name of this authentication.</param>
        public BasicAuthenticationInfo(string name) :
            base("CyviRel.AuthenticationProviders.Basic", name)
        { }
    }

    /// <summary>
    /// This class defines the user-visible form of MFAuthType
    /// </summary>
    [DataContract]
    [Serializable]
    public class AuthenticationInfo
    {
        /// <summary>
        /// Is this authentication the default one to pick? Differs from CustomAuthDetails::bIsDefault in that this is settable.
        /// </summary>
        [DataMember]
        public bool IsDefault { get; set; }

        /// <summary>
        /// <para>Name or identifier of the authentication method.</para>
        /// </summary>
        [DataMember]
        public string Name { get; private set; }

        /// <summary>
        /// The provider that we should advertise.
        /// </summary>
        [DataMember]
        public string ProviderName { get; private set; }

        /// <summary>
        /// This contains the provider-specific configuration for this authentication.
        /// </summary>
        /// <remarks>
        /// <para>Most of the properties from this configuration are exposed directly
        /// as a property, suitable for the derived class of this type.</para>
        /// </remarks>
        [DataMember]
        public Dictionary<string, string> Configuration { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="providerName">The authentication provider internal name (e.g. "CyviRel.AuthenticationProviders.OAuth").</param>
        /// <param name="authenticationName">A unique authentication name.</param>
        public AuthenticationInfo(string providerName, string authenticationName)
        {
            // Name and ProviderName have private setters, so they are set here; derived types fix
            // the provider name through this call.
            this.ProviderName = providerName;
            this.Name = authenticationName;
        }
    }

    /// <summary>
    /// Represents a list of instances of <see cref="AuthenticationInfo"/>.
    /// </summary>
    [Serializable]
    public class AuthenticationInfoCollection : Collection<AuthenticationInfo>
    {
        /// <summary>
        /// The default constructor.
        /// </summary>
        public AuthenticationInfoCollection()
            : base()
        { }
    }

    /// <summary>
    /// Represents an "OAuth" authentication type.
    /// </summary>
    [Serializable]
    public class OAuthAuthenticationInfo : AuthenticationInfo
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">The name of the authentication.</param>
        public OAuthAuthenticationInfo(string name)
            : base("CyviRel.AuthenticationProviders.OAuth", name)
        { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">The name of this authentication.</param>
        /// <param name="endpoint">The endpoint of the authentication service.</param>
        /// <param name="clientId">The client ID to use.</param>
        /// <param name="clientSecret">The client secret to use.</param>
        public OAuthAuthenticationInfo(string name, string endpoint, string clientId, string clientSecret)
            : this(name)
        {
            AuthorizationEndpoint = endpoint;
            ClientId = clientId;
            ClientSecret = clientSecret;
        }

        /// <summary>
        /// Authorization server endpoint to use for authenticating.
        /// </summary>
        public string AuthorizationEndpoint
        {
            // The Configuration indexer throws KeyNotFoundException when the key was never set, so
            // reading before assigning fails instead of returning null.
            get => this.Configuration["AuthorizationEndpoint"];
            set => this.Configuration["AuthorizationEndpoint"] = value;
        }

        /// <summary>
        /// Client ID to use for authenticaton.
        /// </summary>
        public string ClientId
        {
            // Stored under "ClientID" while the property is ClientId; the key spelling is what
            // ends up in Configuration.
            get => this.Configuration["ClientID"];
            set => this.Configuration["ClientID"] = value;
        }

        /// <summary>
        /// Client ID to use for authenticaton.
        /// </summary>
        [Obsolete("Use ClientId instead")]
        [SuppressMessage(
            "Build",
            "Jubjubnest_NamePropertiesWithPascalCase"
        )]
        public string ClientID
        {
            // Kept for callers of the old name; reads and writes the same "ClientID" entry as
            // ClientId.
            get => this.ClientId;
            set => this.ClientId = value;
        }

        /// <summary>
        /// Client secret to use for authentication.
        /// </summary>
        public string ClientSecret
        {
            get => this.Configuration["ClientSecret"];
            set => this.Configuration["ClientSecret"] = value;
        }

        /// <summary>
        /// Enable extra logging inside the authentication provider.
        /// </summary>
        public bool EnableLogging
        {
            // A missing key or a stored null reads as false, and a value
            // other than true or false throws FormatException.
            get => this.Configuration.TryGetValue("EnableLogging", out var value) && bool.Parse(value ?? "false");
            // Written with the invariant culture so the stored text is always "True" or "False"
            // and parses back on any machine.
            set => this.Configuration["EnableLogging"] = value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This authentication may only be used for authorizing, not external access.
        ///
        /// The value of this property must match with the "AuthorizationOnly" parameter in all
        /// authentication type that use this authentication type for authorizing.
        /// </summary>
        public bool AuthorizationOnly
        {
            // Same parsing rules as EnableLogging: a missing key or a null value reads as
            // false.
            get => this.Configuration.TryGetValue("AuthorizationOnly", out var value) && bool.Parse(value ?? "false");
            set => this.Configuration["AuthorizationOnly"] = value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Get or set the URI protocol scheme that should be handled by M-Files.
        /// </summary>
        public string Protocol
        {
            get => this.Configuration["Protocol"];
            set => this.Configuration["Protocol"] = value;
        }

        /// <summary>
        /// Get or set the URI where the identity provider should redirect to.
        ///
        /// Should be set with the <see cref="Protocol"/> property.
        /// </summary>
        [Obsolete("Use 'RedirectUri' instead.")]
        [SuppressMessage(
            "Build",
            "Jubjubnest_NamePropertiesWithPascalCase"
        )]
        public string RedirectURI
        {
            // Forwards to RedirectUri; both names share the "RedirectURI" entry.
            get => this.RedirectUri;
            set => this.RedirectUri = value;
        }

        /// <summary>
        /// Get or set the URI where the identity provider should redirect to.
        ///
        /// Should be set with the <see cref="Protocol"/> property.
        /// </summary>
        public string RedirectUri
        {
            // The key keeps the upper-case "URI" spelling while the property is RedirectUri.
            get => this.Configuration["RedirectURI"];
            set => this.Configuration["RedirectURI"] = value;
        }

        /// <summary>
        /// Resource to require an access token for.
        /// </summary>
        public string Resource
        {
            get => this.Configuration["Resource"];
            set => this.Configuration["Resource"] = value;
        }

        /// <summary>
        /// Get or set the OAuth scope that should be requested from the endpoint.
        /// </summary>
        public string Scope
        {
            get => this.Configuration["Scope"];
            set => this.Configuration["Scope"] = value;
        }

        /// <summary>
        /// Token endpoint of the authentication service.
        /// </summary>
        public string TokenEndpoint
        {
            get => this.Configuration["TokenEndpoint"];
            set => this.Configuration["TokenEndpoint"] = value;
        }

        /// <summary>
        /// Possible SharePoint site realm to use for this authentication type.
        ///
        /// You can leave this empty to keep the realm default.
        /// </summary>
        public string SiteRealm
        {
            // As with the other string properties, an empty realm must still be assigned before it
            // can be read, or the getter throws.
            get => this.Configuration["SiteRealm"];
            set => this.Configuration["SiteRealm"] = value;
        }
    }

    /// <summary>
    /// Stores authentication data for external authentication, consisting of authentication provider name and user name and additional properties of name-value pairs.
    /// </summary>
    [Serializable]
    public class AuthenticationData
    {
        /// <summary>
        /// Id of the authentication provider.
        /// </summary>
        public string AuthenticationProvider { get; }

        /// <summary>
        /// Additional data in form of a dictionary with string keys and string values.
        /// </summary>
        /// <returns>Additional attributes the auth info contains</returns>
        public AuthenticationProperties Data { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="provider">Authentication provider name</param>
        /// <param name="data">Authentication data</param>
        public AuthenticationData(string provider, AuthenticationProperties data)
        {
            // Neither argument is checked or copied.
            this.AuthenticationProvider = provider;
            this.Data = data;
        }
    }

    /// <summary>
    /// Authentication properties to pass to the authentication provider.
    /// </summary>
    [Serializable]
    public class AuthenticationProperties : IReadOnlyDictionary<string, string>
    {
        /// <summary>
        /// Wraps the caller's dictionary without copying it, so changes the caller makes afterwards
        /// show through this read-only view.
        /// </summary>
        private IDictionary<string, string> Properties { get; }

        /// <summary>
        /// Creates a properties instance from the given dictionary.
        /// </summary>
        /// <param name="properties">Properties to wrap</param>
        public AuthenticationProperties(IDictionary<string, string> properties)
        {
            // A null dictionary is accepted here and only fails on first use.
            this.Properties = properties;
        }

        /// <summary>
        /// Iterates over the properties.
        /// </summary>
        /// <returns>Enumerator</returns>
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return this.Properties.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.Properties.GetEnumerator();
        }

        /// <summary>
        /// Count of properties.
        /// </summary>
        public int Count => this.Properties.Count;

        /// <summary>
        /// Tells if the property set contains a property with given name.
        /// </summary>
        /// <param name="key">Name of the property</param>
        /// <returns>True if the key exists</returns>
        public bool ContainsKey(string key)
        {
            return this.Properties.ContainsKey(key);
        }

        /// <summary>
        /// Tries to read the value of a property.
        /// </summary>
        /// <param name="key">Name of the property</param>
        /// <param name="value">Variable to write the property to if the property exists</param>
        /// <returns>True if the property existed and <paramref name="value"/> was set</returns>
        public bool TryGetValue(string key, out string value)
        {
            return this.Properties.TryGetValue(key, out value);
        }

        /// <summary>
        /// Value of a property.
        /// </summary>
        /// <param name="key">Name of the property</param>
        public string this[string key]
        {
            // Throws KeyNotFoundException for a missing key, matching IReadOnlyDictionary; use
            // TryGetValue when a key may be absent.
            get { return this.Properties[key]; }
        }

        /// <summary>
        /// List of property names in this set.
        /// </summary>
        public IEnumerable<string> Keys
        {
            get
            {
                return this.Properties.Keys;
            }
        }

        /// <summary>
        /// List of property values in this set.
        /// </summary>
        public IEnumerable<string> Values
        {
            get
            {
                return this.Properties.Values;
            }
        }
    }

    /// <summary>
    /// Use this when NO authentication is required
    /// </summary>
    public class NoAuthentication
    {
    }
}
