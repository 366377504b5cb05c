using System;
using System.Runtime.CompilerServices;

using SolviVio;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using System.Linq.Expressions;
using SolviVio.Configuration;
using Newtonsoft.Json.Bson;
using System.Security.Principal;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Resorce editor.
    /// </summary>
    public class ResourceEditorAttribute : ExtendedJsonConfEditorAttribute
    {
        /// <summary>
        /// Type of the resource.
        /// </summary>
        public string ResourceType { get; }

        /// <summary>
        /// Initializes a <see cref="ResourceEditorAttribute"/>.
        /// </summary>
        /// <param name="resourceType"></param>
        public ResourceEditorAttribute(string resourceType)
        {
            // TypeEditor selects the "resource" editor; ResourceType tells it which kind of
            // resource to offer.
            this.TypeEditor = "resource";
            this.ResourceType = resourceType;
        }

        /// <inheritdoc/>
        public override bool HasOptions()
        {
            // Allow describing the resource name.
            return true;
        }

        /// <inheritdoc/>
        public override object GetOptions()
        {
            dynamic options = base.GetOptions();

            // Always written, even when null, because HasOptions always returns true.
            options.resourceType = this.ResourceType;

            return options;
        }
    }
}
