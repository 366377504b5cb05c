using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using static SolviVio.Configuration.SecurityAttribute;

namespace SolviVio.Configuration.ResourceEditor
{
    /// <summary>
    /// Generic implementation of a resouce handler that stores resources to NVS.
    /// </summary>
    public class NvsResourceHandler : IResourceHandler
    {
        /// <summary>
        /// The NVS namespace to where the resources are stored.
        /// </summary>
        protected string NvsNamespace { get; }

        /// <summary>
        /// Configures what kind of storage will be used.
        /// </summary>
        protected MFNamedValueType NvsType { get; }

        /// <summary>
        /// Key for content within the individual resource's namespace.
        /// </summary>
        protected string ContentKey { get; }

        /// <summary>
        /// Key for metadata within the individual resource's namespace.
        /// </summary>
        protected string MetaKey { get; }

        /// <summary>
        /// The current resource type definition.
        /// </summary>
        protected ResourceType TypeDef { get; }

        /// <summary>
        /// Minimum level of user access required for listing resources.
        /// This defines if list of resources is even available.
        /// </summary>
        protected UserLevel ListAccess { get; }

        /// <summary>
        /// Minimum level of user access where resource information is shown as is.
        /// This defines if a particular resource is visible in the list.
        /// </summary>
        protected UserLevel ViewAccess { get; }

        /// <summary>
        /// Minimum level of user access where reading the resource content is possible.
        /// This does not define if whether the list item is visible.
        /// </summary>
        protected UserLevel ReadAccess { get; }

        /// <summary>
        /// Minimum level of user access where modifying, creating or deleting resources is possible.
        /// </summary>
        protected UserLevel WriteAccess { get; }

        /// <summary>
        /// Creates a new resource handler of the given type.
        /// </summary>
        /// <param name="nvsNamespace">The NVS namespace to target.</param>
        /// <param name="resourceTypeDefinition">The resource type definition.</param>
        /// <param name="listAccess">Required user level for viewing resource list.</param>
        /// <param name="viewAccess">Required user level for viewing resource information.</param>
        /// <param name="readAccess">Required user level for reading resource content.</param>
        /// <param name="writeAccess">Required user level for creating, modifying and deleting resources.</param>
        /// <param name="storageType">Named value storage type.</param>
        /// <param name="contentKey">Key to save the content under.</param>
        /// <param name="metadataKey">Key to save the metadata under.</param>
        public NvsResourceHandler(string nvsNamespace, ResourceType resourceTypeDefinition, 
            UserLevel listAccess = UserLevel.VaultAdmin, 
            UserLevel viewAccess = UserLevel.VaultAdmin, 
            UserLevel readAccess = UserLevel.VaultAdmin, 
            UserLevel writeAccess = UserLevel.SystemAdmin,
            MFNamedValueType storageType = MFNamedValueType.MFConfigurationNamedValues,
            string contentKey = "content",
            string metadataKey = "meta")
        {
            // Whitespace-only names are rejected as well as null, since the trimmed value becomes
            // the prefix of every resource namespace.
            if (string.IsNullOrWhiteSpace(nvsNamespace))
                throw new ArgumentNullException(nameof(nvsNamespace));

            if (resourceTypeDefinition == null)
                throw new ArgumentNullException(nameof(resourceTypeDefinition));

            // Trimmed so resource namespaces built from it carry no stray spaces; the trimmed
            // value must match the one used on earlier runs or stored resources are not found.
            this.NvsNamespace = nvsNamespace.Trim();
            // A private copy is kept so later changes to the caller's definition, including its
            // extension array, do not alter this handler.
            this.TypeDef = resourceTypeDefinition.Clone();
            this.ListAccess = listAccess;
            this.ViewAccess = viewAccess;
            this.ReadAccess = readAccess;
            this.WriteAccess = writeAccess;
            this.NvsType = storageType;
            // Blank keys fall back to the defaults, so content and metadata always have distinct
            // non-empty keys unless the caller passes equal ones.
            this.ContentKey = string.IsNullOrWhiteSpace(contentKey) ? "content" : contentKey;
            this.MetaKey = string.IsNullOrWhiteSpace(metadataKey) ? "meta" : metadataKey;
        }

        /// <summary>
        /// When overridden, allows for customization of generated new resource IDs.
        /// </summary>
        /// <param name="resourceData">The resource which will end-up using the id.</param>
        /// <returns>The new id.</returns>
        protected virtual string GenerateResourceId(ResourceData resourceData)
        {
            // Lower-case GUID text, e.g. "3f2a...-..."; overrides must return ids unique within
            // the namespace, because the id is both a key in the quick list and a namespace
            // suffix.
            return Guid.NewGuid().ToString().ToLower();
        }

        /// <summary>
        /// Resolves resource's NVS namespace based on it's id.
        /// </summary>
        /// <param name="resourceId">Id of the resource.</param>
        /// <returns>The namespace.</returns>
        protected virtual string GetResourceNs(string resourceId)
        {
            // For namespace "res" and id "abc" this yields "res.abc"; the id is used as given, so
            // a dot inside it nests the namespace further.
            return NvsNamespace + "." + resourceId;
        }

        /// <inheritdoc/>
        public string ResourceType => this.TypeDef.Id;

        /// <inheritdoc />
        public virtual ResourceType GetDefinition(AdminConfigurations.IConfigurationRequestContext context)
        {
            // Returns a copy so callers cannot modify the stored definition.
            return this.TypeDef.Clone();
        }

        /// <inheritdoc />
        public virtual ResourceData GetResource(AdminConfigurations.IConfigurationRequestContext context, string resourceId)
        {
            // Insufficient read access yields null rather than an exception, so the caller cannot
            // tell a denied read from a missing resource.
            if (!HasAccess(context, this.ReadAccess))
                return null;

            // An unknown id gives an empty collection here, producing a ResourceData with null
            // content and metadata.
            var nvCollection = context.Vault.NamedValueStorageOperations.GetNamedValues(this.NvsType, GetResourceNs(resourceId));
            var data = new ResourceData();

            if (nvCollection.Contains(ContentKey))
                data.Content = nvCollection[ContentKey] as string;

            if (nvCollection.Contains(MetaKey))
                data.Metadata = ResourceMetadata.Deserialize(nvCollection[MetaKey] as string ?? "{}");

            return data;
        }

        /// <summary>
        /// Redacts resource's information, usually such that we don't allow guessing the content.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="resource">The metadata of the resource.</param>
        protected virtual void RedactResourceInfo(AdminConfigurations.IConfigurationRequestContext context, ResourceMetadata resource)
        {
            resource.Id = "(name hidden) - Resource Id: " + resource.Id;
        }

        /// <inheritdoc />
        public virtual IEnumerable<ResourceMetadata> ListResources(AdminConfigurations.IConfigurationRequestContext context)
        {
            if (!HasAccess(context, this.ListAccess))
                yield break;

            // Users with list access but without view access still see every entry, only redacted.
            bool redact = !HasAccess(context, this.ViewAccess);

            // The base namespace holds one entry per resource id whose value is the serialized
            // metadata, kept by SetResource as a quick list.
            var pairs = context.Vault.NamedValueStorageOperations.GetNamedValues(this.NvsType, this.NvsNamespace);

            foreach (string key in pairs.Names)
            {
                string metadataSerialized = pairs[key] as string;
                // Empty values are skipped so a cleared entry does not produce an empty item.
                if (string.IsNullOrWhiteSpace(metadataSerialized))
                    continue;

                ResourceMetadata parsed = null;
                try
                {
                    parsed = ResourceMetadata.Deserialize(metadataSerialized);

                    if (redact)
                        this.RedactResourceInfo(context, parsed);
                }
                catch (Exception)
                {
                    // continue to next
                }

                // Deserializing the JSON text "null" returns null without throwing, so this check
                // is still needed.
                if (parsed == null)
                    continue;

                yield return parsed;
            }
        }

        /// <inheritdoc />
        public virtual void RemoveResource(AdminConfigurations.IConfigurationRequestContext context, string resourceId)
        {
            // Deletion requires write access and throws instead of silently doing nothing.
            this.AssertAccess(context, this.WriteAccess);

            var discardKeys = new Strings() { { -1, ContentKey }, { -1, MetaKey } };
            // The resource's own keys are removed first, then its quick-list entry; if the second
            // call fails the resource disappears but its entry remains listed with stale metadata.
            context.Vault.NamedValueStorageOperations.RemoveNamedValues(this.NvsType, GetResourceNs(resourceId), discardKeys);

            var discardIds = new Strings() { { -1, resourceId } };
            context.Vault.NamedValueStorageOperations.RemoveNamedValues(this.NvsType, NvsNamespace, discardIds);
        }

        /// <inheritdoc />
        public virtual ResourceMetadata SetResource(AdminConfigurations.IConfigurationRequestContext context, ResourceData resourceData)
        {
            this.AssertAccess(context, this.WriteAccess);

            var metadata = resourceData.Metadata;
            // A missing id marks a new resource: only then are an id and creation time assigned,
            // and existing ids are kept so saving overwrites in place.
            if (string.IsNullOrEmpty(metadata.Id))
            {
                metadata.Id = this.GenerateResourceId(resourceData);
                metadata.Created = DateTime.UtcNow;
            }

            // Modified is refreshed on every save, new or existing.
            metadata.Modified = DateTime.UtcNow;

            string metaAsString = metadata.Serialize();

            // Update the quick access list
            var quickList = new NamedValues();
            // The quick list is written before the resource's own storage; a failure between the
            // two leaves a listed entry whose content is missing.
            quickList[resourceData.Metadata.Id] = metaAsString;
            context.Vault.NamedValueStorageOperations.SetNamedValues(this.NvsType, this.NvsNamespace, quickList);

            // Update the resource's own storage
            var storedValues = new NamedValues();
            storedValues[MetaKey] = metaAsString;
            // Empty content leaves any previously stored content in place, so metadata-only saves
            // do not erase it.
            if (!string.IsNullOrEmpty(resourceData.Content))
                storedValues[ContentKey] = resourceData.Content;

            context.Vault.NamedValueStorageOperations.SetNamedValues(this.NvsType, GetResourceNs(metadata.Id), storedValues);

            return metadata;
        }

        /// <summary>
        /// Determines if current user has the given access.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="minLevel">The minimum user access level required.</param>
        /// <returns>True if user has access.</returns>
        protected bool HasAccess(AdminConfigurations.IConfigurationRequestContext context, UserLevel minLevel)
        {
            // Relies on UserLevel values being ordered so a higher value means more access.
            return ResolveUserLevel(context) >= minLevel;
        }

        /// <summary>
        /// Verifies if current user has the given access.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="minLevel">The minimum user access level required.</param>
        /// <exception cref="Exception">Thrown when verification fails.</exception>
        protected void AssertAccess(AdminConfigurations.IConfigurationRequestContext context, UserLevel minLevel)
        {
            // A plain Exception with a fixed message is thrown, so callers cannot tell denial from
            // other failures by type.
            if (!HasAccess(context, minLevel))
                throw new Exception("Access denied.");
        }



    }
}
