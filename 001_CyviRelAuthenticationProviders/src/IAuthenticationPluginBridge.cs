using System;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// COM entry point that loads a provider assembly by name and exposes its client and server
    /// roles.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("B226924E-F908-5076-9E32-EA542A5C4F88")]
    public interface IAuthenticationPluginBridge
    {
        /// <summary>
        /// Must be called before ClientRole or ServerRole are used.
        /// </summary>
        void Load(string assemblyName);

        uint HostProcessID { get; }

        IClientAuthentication ClientRole { get; }

        IServerAuthentication ServerRole { get; }

        /// <summary>
        /// Releases the loaded provider; roles are not expected to be used afterwards.
        /// </summary>
        void Close();
    }
}
