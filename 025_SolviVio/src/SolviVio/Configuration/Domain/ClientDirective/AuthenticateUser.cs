using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Forces the client to authenticate the user using the given authentication options.
    /// </summary>
    [Serializable, DataContract]
    public class AuthenticateUser : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type
            => ClientDirectiveType.AuthenticateUser;

        /// <summary>
        /// Gets or sets the list of authentication options that should be attempted.
        /// </summary>
        [DataMember(Name = "authenticationOptions")]
        public List<AuthenticationRequest> AuthenticationOptions { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticateUser"/> class.
        /// </summary>
        public AuthenticateUser()
        {
            // Starts with an empty list so callers can add options without a null check.
            // Deserialization may still replace it with null if the payload says so.
            this.AuthenticationOptions = new List<AuthenticationRequest>();
        }
    }
}
