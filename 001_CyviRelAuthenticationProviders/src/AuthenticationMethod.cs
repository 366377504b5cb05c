using System;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// One sign-in option offered to the user. Values are fixed at construction; only subclasses
    /// can change them.
    /// </summary>
    public class AuthenticationMethod
    {
        public AuthenticationMethod(string name, AuthenticationMethodType type, string loginEndpoint, bool isDefault)
        {
            Name = name;
            Type = type;
            LoginEndpoint = loginEndpoint;
            IsDefault = isDefault;
        }

        public string Name { get; protected set; }
        public AuthenticationMethodType Type { get; protected set; }
        public string LoginEndpoint { get; protected set; }
        public bool IsDefault { get; protected set; }
    }
}
