/*
 * Describes how many properties a loader should fetch: display name only, none, or everything with
 * or without permissions. Instances are made only through the static factories, which map an
 * object version data request onto one of these levels.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.HelperClasses
{
    public struct PropertyRequest
    {
        public PropertyRequestLevel RequestLevel { get; }

        /// <summary>
        /// The constructor is private, so a level can come only from the named factories.
        /// </summary>
        private PropertyRequest(PropertyRequestLevel requestLevel)
        {
            this.RequestLevel = requestLevel;
        }

        public static PropertyRequest FromObjectVersionDataRequest(ObjectVersionDataRequest request)
        {
            if (request == null)
            {
                return new PropertyRequest(PropertyRequestLevel.AllWithoutPermissions);
            }

            // Permissions are loaded only when the request marks them as mandatory. A null
            // request, or an optional or other usage, gets all properties without permissions.
            if (request.Permissions.Usage != RequestPartUsage.Mandatory)
            {
                return new PropertyRequest(PropertyRequestLevel.AllWithoutPermissions);
            }

            return new PropertyRequest(PropertyRequestLevel.AllIncludingPermissions);
        }

        public static PropertyRequest OnlyDisplayName()
        {
            return new PropertyRequest(PropertyRequestLevel.OnlyDisplayName);
        }

        public static PropertyRequest NoProperties()
        {
            return new PropertyRequest(PropertyRequestLevel.None);
        }
    }
}
