using System;

namespace CyviRel.SmartMetadata.Remote
{
    /// <summary>
    /// A bunch of statuses that relate to MVNInstances. That data isn't available on the MLServer, so we recreate them here.
    /// </summary>
    [Serializable]
    public enum ServerConnectionStatus
    {
        /// <summary>
        /// Numbers are explicit because the enum is serializable and shared; keep them unchanged.
        /// </summary>
        Unknown = 0,
        Online = 1,

        Offline = 2,

        /// <summary>
        /// The server is connected but not authenticated. Normally
        /// this means that we just haven't tried logging in yet.
        /// </summary>
        OnlineNotAuthenticated = 3
    }
}
