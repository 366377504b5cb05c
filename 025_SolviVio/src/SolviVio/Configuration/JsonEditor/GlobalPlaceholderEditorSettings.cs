using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.JsonEditor
{
    /// <summary>
    /// The <see cref="JsonConfEditorAttribute"/> has a <see cref="JsonConfEditorAttribute.Options"/> property that is exposed as part of the schema.
    /// This allows extra customizations to be sent just the to editor itself.
    /// </summary>
    [DataContract]
    public class GlobalPlaceholderEditorSettings
    {
        /// <summary>
        /// The key that should be used for adding the settings to a schema's <see cref="Schema.Options"/> dictionary.
        /// </summary>
        public const string OptionsKey = "placeholderSettings";

        /// <summary>
        /// Whether or not the name of Placeholders should be auto-adjusted to fit URL-friendly formatting.
        /// </summary>
        [DataMember(Name = "urlFriendlyPlaceholderMatching", EmitDefaultValue = true)]
        public bool UrlFriendlyPlaceholderMatching { get; set; } = true;

        /// <summary>
        /// Adds this to the schema <paramref name="schema"/>'s <see cref="Schema.Options"/> dictionary with the <see cref="OptionsKey"/>.
        /// </summary>
        /// <param name="schema">The schema that will receive the setting.</param>
        public void AddToSchema(Schema schema)
        {
            // Options may be null when set externally, since Schema exposes a public setter.
            if (null == schema.Options)
                schema.Options = new Dictionary<string, object>();
            // Indexer assignment replaces any settings already under this key instead of throwing
            // on a duplicate.
            schema.Options[OptionsKey] = this;
        }
    }
}
