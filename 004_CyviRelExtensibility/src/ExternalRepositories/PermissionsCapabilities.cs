using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Permissions/ACL capabilities of a connector.
    /// </summary>
    [DataContract]
    [System.Serializable]
    public class PermissionsCapabilities
    {
        /// <summary>
        /// Describes whether the connector supports fetching permissions for objects or not.
        /// </summary>
        /// <remarks>
        /// If this is <see cref="PermissionsSupport.Undefined"/>, a request is made whether
        /// permissions can be fetched for a specific object.
        /// </remarks>
        [DataMember]
        public PermissionsSupport SupportedForObjects { get; set; }

        /// <summary>
        /// Possible results for <see cref="SupportedForObjects"/>.
        /// </summary>
        public enum PermissionsSupport
        {
            /// <summary>
            /// Not defined, decision is made per object basis.
            /// </summary>
            Undefined,

            /// <summary>
            /// Permissions are supported.
            /// </summary>
            Yes,

            /// <summary>
            /// Permissions are not supported.
            /// </summary>
            No
        };
    }
}
