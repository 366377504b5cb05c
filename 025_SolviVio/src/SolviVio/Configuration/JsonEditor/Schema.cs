namespace SolviVio.Configuration.JsonEditor
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Newtonsoft.Json;

    /// <summary>
    /// Class definition for Schema.
    /// </summary>
    [Serializable]
    [DataContract]
    public class Schema
    {
        /// <summary>
        /// The public accessor for the type member variable.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type
        {
            get;
            set;
        }

        /// <summary>
        /// The public accessor for the options member variable.
        /// </summary>
        [DataMember(Name = "options", EmitDefaultValue = false)]
        public Dictionary<string, object> Options
        {
            get;
            set;
        }

        /// <summary>
        /// The public accessor for the editors member variable.
        /// </summary>
        [DataMember(Name = "editors")]
        public Dictionary<string, object> Editors
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Schema"/> class.
        /// </summary>
        public Schema()
        {
            this.Editors = new Dictionary<string, object>();
            this.Options = new Dictionary<string, object>();
            // Every new schema carries default placeholder settings, so AddToSchema is only needed
            // to replace them.
            this.Options[GlobalPlaceholderEditorSettings.OptionsKey] = new GlobalPlaceholderEditorSettings();
        }

        /// <summary>
        /// Gets the schema in JSON format.
        /// </summary>
        /// <returns>The schema in JSON format.</returns>
        public string ToJson()
        {
            // JsonConvert honours the DataContract names, so properties serialize as "type",
            // "options" and "editors"; null Options are omitted.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
