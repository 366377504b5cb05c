using System.Collections.Generic;
using SolviVio.Configuration.AdminConfigurations;

namespace SolviVio.Configuration.ResourceEditor
{
    /// <summary>
    /// A handler for resources.
    /// </summary>
    public interface IResourceHandler
    {
        /// <summary>
        /// The resource type.
        /// </summary>
        string ResourceType { get; }

        /// <summary>
        /// Gets the definition for this resource type.
        /// </summary>
        /// <returns>A <see cref="ResourceType"/> instance for this type.</returns>
        ResourceType GetDefinition(IConfigurationRequestContext context);

        /// <summary>
        /// Lists all the resources of this type.
        /// </summary>
        /// <param name="context">The configuration request context.</param>
        /// <returns>All the resources of this type.</returns>
        IEnumerable<ResourceMetadata> ListResources(IConfigurationRequestContext context);

        /// <summary>
        /// Gets a single resource.
        /// </summary>
        /// <param name="context">The configuration request context.</param>
        /// <param name="resourceId">The resource identifier.</param>
        /// <returns>The resource.</returns>
        ResourceData GetResource(IConfigurationRequestContext context, string resourceId);

        /// <summary>
        /// Sets a single resource.
        /// </summary>
        /// <param name="context">The configuration request context.</param>
        /// <param name="resourceData">The resource to set.</param>
        ResourceMetadata SetResource(IConfigurationRequestContext context, ResourceData resourceData);

        /// <summary>
        /// Removes a resource.
        /// </summary>
        /// <param name="context">The configuration request context.</param>
        /// <param name="resourceId">The resource identifier to remove.</param>
        void RemoveResource(IConfigurationRequestContext context, string resourceId);
    }
}
