using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.ResourceEditor
{
    /// <summary>
    /// Defines the settings of the resource editor.
    /// </summary>
    [DataContract]
    public class ResourceEditorSettings
    {
        /// <summary>
        /// Source of the resource list.
        /// </summary>
        [DataMember(Name = "list")]
        public SourceDefinition List { get; set; }

        /// <summary>
        /// Source of a single resource.
        /// </summary>
        [DataMember(Name = "get")]
        public SourceDefinition Get { get; set; }

        /// <summary>
        /// Source for setting a single resource.
        /// </summary>
        [DataMember(Name = "set")]
        public SourceDefinition Set { get; set; }

        /// <summary>
        /// Source for removing a single resource.
        /// </summary>
        [DataMember(Name = "remove")]
        public SourceDefinition Remove { get; set; }

        /// <summary>
        /// Defines the supported types.
        /// </summary>
        [DataMember(Name = "types")]
        public Dictionary<string, ResourceType> Types { get; set; }

    }
}
