using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// A structure to manage information on permissions requests.
    /// </summary>
    [Serializable]
    public class PermissionsRequest : RequestPart
	{
        /// <summary>
        /// Public so connectors can create one.
        /// </summary>
        public PermissionsRequest()
        {}
    }
}
