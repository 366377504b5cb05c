using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;
using System;
using System.Collections.Generic;

namespace SolviVio.Configuration.ResourceEditor
{
    /// <summary>
    /// Provides in-schema resource editing functionality.
    /// </summary>
    public class ResourceEditorPlugin: AdminConfigurationPluginBase
    {
        /// <summary>
        /// Final command ids used by the plugin.
        /// </summary>
        public static class Commands
        {
            /// <summary>
            /// Command to get available resources.
            /// </summary>
            public const string ListResources = "__ResourceManager_List";

            /// <summary>
            /// Command to get a particular resource.
            /// </summary>
            public const string GetResource = "__ResourceManager_Get";

            /// <summary>
            /// Command to set a particular resource.
            /// </summary>
            public const string SetResource = "__ResourceManager_Set";

            /// <summary>
            /// Command to remove a particular resource.
            /// </summary>
            public const string RemoveResource = "__ResourceManager_Remove";
        }
        
        /// <summary>
        /// Resource handlers indexed by resource type.
        /// </summary>
        private readonly Dictionary<string, IResourceHandler> handlersByType 
            = new Dictionary<string, IResourceHandler>();

        /// <summary>
        /// Creates a new resource editor, registering the given resource handlers.
        /// </summary>
        /// <param name="resourceHandlers">The resource handlers.</param>
        public ResourceEditorPlugin(params IResourceHandler[] resourceHandlers)
        {
            foreach (var handler in resourceHandlers)
            {
                // Add throws on a duplicate resource type id, so each type may be registered only
                // once; a null handler array also throws here.
                handlersByType.Add(handler.ResourceType, handler);
            }
        }


        /// <inheritdoc />
        public override bool BeforeExecuteCustomCommand(AdminConfigurationManagerBase confManager, IConfigurationRequestContext context, DomainNodeLocation nodeLocation, string commandId, string[] args, out object response)
        {
            response = null;
            
            // Unknown command ids fall through and return false so other plugins can handle them.
            switch (commandId)
            {
                case Commands.ListResources:
                    this.ListResources(context, args, out response);
                    return true;
                case Commands.GetResource:
                    this.GetResource(context, args, out response);
                    return true;
                case Commands.SetResource:
                    this.SetResource(context, args, out response);
                    return true;
                case Commands.RemoveResource:
                    this.RemoveResource(context, args, out response);
                    return true;
            }

            return false;
        }

        /// <inheritdoc />
        public override void AfterGenerateSchema(AdminConfigurationManagerBase confManager, IConfigurationRequestContext context, DomainNodeLocation nodeLocation, Schema schema)
        {
            var settings = new ResourceEditorSettings();
            // Each source is bound to this node location so the client's calls come back to this
            // plugin with the same command ids.
            settings.List = confManager.CreateCommandMethodSource(nodeLocation, Commands.ListResources);
            settings.Get = confManager.CreateCommandMethodSource(nodeLocation, Commands.GetResource);
            settings.Set = confManager.CreateCommandMethodSource(nodeLocation, Commands.SetResource);
            settings.Remove = confManager.CreateCommandMethodSource(nodeLocation, Commands.RemoveResource);

            settings.Types = new Dictionary<string, ResourceType>();
            foreach (var handler in handlersByType.Values)
            {
                // Definitions are keyed by type id, matching the first argument every command
                // expects.
                settings.Types.Add(handler.ResourceType, handler.GetDefinition(context));
            }

            if (schema.Options == null)
                schema.Options = new Dictionary<string, object>();

            // Add throws if another plugin already put "resourceManagerSettings" in the same
            // schema options.
            schema.Options.Add("resourceManagerSettings", settings);
        }

        /// <summary>
        /// Resolves the correct resoure handler.
        /// </summary>
        /// <param name="resourceType">Resource type key.</param>
        /// <exception cref="Exception">Thrown if handler was not found.</exception>
        /// <returns>The handler for the resource type.</returns>
        private IResourceHandler GetResourceHandler(string resourceType)
        {
            // A null resource type makes TryGetValue throw ArgumentNullException instead of
            // reaching the not-found message.
            if (handlersByType.TryGetValue(resourceType, out var handler))
                return handler;

            throw new Exception($"A resource handler for type \"{resourceType}\" was not found.");
        }

        /// <summary>
        /// Command: Lists resources.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="args">Request arguments.</param>
        /// <param name="response">Response object.</param>
        private void ListResources(IConfigurationRequestContext context, string[] args, out object response)
        {
            // args[0] is always the resource type; a shorter args array throws
            // IndexOutOfRangeException.
            string resourceType = args[0];
            var handler = GetResourceHandler(resourceType);

            // The handler may return a lazy sequence, so access checks and storage reads run when
            // the response is enumerated.
            response = handler.ListResources(context);
        }

        /// <summary>
        /// Command: Gets a resource.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="args">Request arguments.</param>
        /// <param name="response">Response object.</param>
        private void GetResource(IConfigurationRequestContext context, string[] args, out object response)
        {
            string resourceType = args[0];
            var handler = GetResourceHandler(resourceType);

            string resourceId = args[1];
            // A null response means either no read access or whatever the handler returns for a
            // missing resource.
            response = handler.GetResource(context, resourceId);
        }

        /// <summary>
        /// Command: Sets a resource.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="args">Request arguments.</param>
        /// <param name="response">Response object.</param>
        private void SetResource(IConfigurationRequestContext context, string[] args, out object response)
        {
            string resourceType = args[0];
            var handler = GetResourceHandler(resourceType);

            string data = args[1];
            // The client sends the whole resource as one JSON string in args[1]; a null metadata
            // object inside it makes the handler fail on its metadata access.
            var resource = ResourceData.Deserialize(data);

            response = handler.SetResource(context, resource);
        }

        /// <summary>
        /// Command: Removes a resource.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="args">Request arguments.</param>
        /// <param name="response">Response object.</param>
        private void RemoveResource(IConfigurationRequestContext context, string[] args, out object response)
        {
            string resourceType = args[0];
            var handler = GetResourceHandler(resourceType);

            string resourceId = args[1];

            handler.RemoveResource(context, resourceId);
            // An empty string is returned as the response, not null.
            response = "";
        }


    }
}
