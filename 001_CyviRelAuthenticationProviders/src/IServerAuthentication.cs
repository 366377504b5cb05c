using System;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// Server-side role of a provider, which checks tokens produced by the client role.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("160681CB-F7D7-5377-930E-8B47623D65A5")]
    public interface IServerAuthentication
    {
        /// <summary>
        /// Validates a token in a given authentication test (data)
        /// </summary>
        /// <param name="authdata">A collection of key-value pairs containing the server generated token and the reference to the client generated token</param>
        /// <param name="configuration"></param>
        /// <returns>A colleciton of key-value pairs containing result of the authentication or failure in the method.</returns>
        IStringDictionary Validate(IStringDictionary authdata, IStringDictionary configuration);


        /// <summary>
        /// Splits one configuration into three outputs: common, client and server. Every out value
        /// must be assigned before the method returns.
        /// </summary>
        void UpdateConfigurationFromMetadata(IStringDictionary configuration, out IStringDictionary commonConfiguration, out IStringDictionary clientConfiguration, out IStringDictionary serverConfiguration);
    }
}
