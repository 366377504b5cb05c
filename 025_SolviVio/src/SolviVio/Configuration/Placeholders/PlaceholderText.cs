using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Configuration.Placeholders
{
    /// <summary>
    /// A placeholder value, in the client's placeholder syntax.
    /// </summary>
    [JsonConfEditor(ExtendsEditor = "placeholderText")]
    [JsonConverter(typeof(PlaceholderTextJsonConverter))]
    public class PlaceholderText
    {
        /// <summary>
        /// The actual value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Converts a placeholder text to a string.
        /// </summary>
        public static implicit operator string(PlaceholderText p) => p?.Value;

        /// <summary>
        /// Converts a string to a placeholder text.
        /// </summary>
        public static implicit operator PlaceholderText(string s) => String.IsNullOrEmpty(s) ? (PlaceholderText)null : new PlaceholderText(s);

        /// <summary>
        /// Constructor.
        /// </summary>
        public PlaceholderText() { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="value">Text value.</param>
        public PlaceholderText(string value) { this.Value = value; }
    }

    /// <summary>
    /// A placeholder value, in the client's placeholder syntax.
    /// </summary>
    /// <typeparam name="TPlaceholderCommandsProvider">The class that configures the available placeholders.</typeparam>
    [JsonConfEditor(ExtendsEditor = "placeholderText")]
    [JsonConverter(typeof(PlaceholderTextJsonConverter))]
    public class PlaceholderText<TPlaceholderCommandsProvider>
        : PlaceholderText, IJsonConfEditor
        where TPlaceholderCommandsProvider: IClientPlaceholderCommandsProvider, new()
    {
        /// <summary>
        /// Converts a placeholder text to a string.
        /// </summary>
        public static implicit operator string(PlaceholderText<TPlaceholderCommandsProvider> p) => p?.Value;

        /// <summary>
        /// Converts a string to a placeholder text.
        /// </summary>
        public static implicit operator PlaceholderText<TPlaceholderCommandsProvider>(string s) => String.IsNullOrEmpty(s) ? (PlaceholderText<TPlaceholderCommandsProvider>)null : new PlaceholderText<TPlaceholderCommandsProvider>(s);

        /// <summary>
        /// Constructor.
        /// </summary>
        public PlaceholderText() : base() { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="value">Text value.</param>
        public PlaceholderText(string value) : base(value) { }

        /// <summary>
        /// Retrieves value completion commands available for this property definition.
        /// </summary>
        /// <param name="context">Configuration request context.</param>
        /// <returns>Enumeration of commands.</returns>
        public IEnumerable<ClientPlaceholderCommand> GetCommands(IConfigurationRequestContext context) =>
            new TPlaceholderCommandsProvider().GetPlaceholderCommands(context);

        /// <inheritdoc />
        void IJsonConfEditor.OnTypeEditorGenerated(SchemaGenerator generator, Schema schema, Type editorType, object editor)
        {
            // Editor properties are set through dynamic. The editor object must accept new
            // members, or these assignments throw at runtime.
            dynamic de = editor;
            // A new provider is created and its commands are listed each time the editor is
            // generated. ToList fixes the lazy sequence before it is stored in the editor.
            de.customEnvironment =
                new ClientPlaceholderEnvironment { Custom = this.GetCommands(generator.ConfigurationRequestContext).ToList() };
            de.urlFriendlyMatching = true;

            // Get editor configuration from the placeholder commands provider if it implements IJsonConfEditor.
            if (typeof(IJsonConfEditor).IsAssignableFrom(typeof(TPlaceholderCommandsProvider)))
            {
                // The provider's own editor hook runs after customEnvironment and
                // urlFriendlyMatching are set, so keys it writes win over anything written
                // earlier. A separate provider instance is used from the one in GetCommands.
                var tcpConfEditor = (IJsonConfEditor)(new TPlaceholderCommandsProvider());
                tcpConfEditor.OnTypeEditorGenerated(generator, schema, editorType, editor);
            }
        }
    }

    /// <summary>
    /// Text in the client's placeholder syntax.
    /// </summary>
    public class PlaceholderTextJsonConverter : JsonConverter
    {
        /// <inheritdoc/>
        public override bool CanConvert(Type objectType)
        {
            // Covers PlaceholderText and every PlaceholderText<T>, so one converter handles all of
            // these types.
            return typeof(PlaceholderText).IsAssignableFrom(objectType);
        }

        /// <inheritdoc/>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Deserialize<string> accepts only a JSON string or null. Other token types fail
            // inside the serializer.
            string value = serializer.Deserialize<string>(reader);
            // A null or empty string both become a null object. This matches the implicit
            // conversion from string, so "" does not survive a round trip.
            if (String.IsNullOrEmpty(value))
                return null;
            else
            {
                // The requested type is created so generic subclasses keep their provider type
                // argument. That type must have a public parameterless constructor.
                PlaceholderText placeholderText = (PlaceholderText)Activator.CreateInstance(objectType);
                placeholderText.Value = value;
                return placeholderText;
            }
        }

        /// <inheritdoc/>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            PlaceholderText placeholderText = value as PlaceholderText;
            // A null object, a null Value and an empty Value are all written as JSON null. On read
            // these come back as null.
            if (placeholderText == null || string.IsNullOrEmpty(placeholderText.Value))
            {
                writer.WriteNull();
                return;
            }
            // Only the inner string is written, so the JSON is a bare string rather than an object
            // with a Value field.
            serializer.Serialize(writer, placeholderText.Value);
        }
    }
}
