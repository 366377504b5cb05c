/*
 * Implements the server authentication interface for the basic provider. Its client side reports
 * that server-side authentication is not supported.
 */
using System;

namespace CyviRel.AuthenticationProviders.Basic
{
    internal class ServerAuthentication : IServerAuthentication
    {
        public IStringDictionary Validate(IStringDictionary authdata, IStringDictionary configuration)
        {
            throw new NotImplementedException();
        }

        public void UpdateConfigurationFromMetadata(IStringDictionary configuration, out IStringDictionary commonConfiguration,
                out IStringDictionary clientConfiguration, out IStringDictionary serverConfiguration)
        {
            throw new NotImplementedException();
        }
    }
}
