/*
 * Supplies the placeholder commands offered when editing metadata card text, and adds dynamic-list
 * options to the JSON editor generated for such fields. When this class is the type argument of
 * PlaceholderText<T>, a new instance is created for each call. GetCommands copies
 * GetPlaceholderCommands into the editor's customEnvironment. OnTypeEditorGenerated on
 * PlaceholderText<T> then passes the same editor object here, because this class implements
 * IJsonConfEditor, so the options below are added on top. The class keeps no state between calls.
 */
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace SolviVio.Configuration.Placeholders
{
    /// <summary>
    /// Configuration of client placeholders for metadatacard display.
    /// </summary>
    public class MetadataCardConfigurationPlaceholders : IClientPlaceholderCommandsProvider, IJsonConfEditor
    {
        /// <summary>
        /// Called from PlaceholderText&lt;T&gt;.OnTypeEditorGenerated after customEnvironment and
        /// urlFriendlyMatching are set on the same editor; generator, schema and editorType are not
        /// read here.
        /// </summary>
        void IJsonConfEditor.OnTypeEditorGenerated(SchemaGenerator generator, Schema schema, Type editorType, object editor)
        {
            // The editor is expected to be a string-keyed dictionary such as an ExpandoObject; any
            // other object makes this cast throw InvalidCastException.
            var editorDictionary = (IDictionary<string, object>)editor;
            IDictionary<string, object> defaultOptions;
            // An existing defaultOptions object is reused, so keys set there earlier survive; it
            // must also be a string-keyed dictionary or the cast throws.
            if (editorDictionary.ContainsKey("defaultOptions"))
            {
                defaultOptions = (IDictionary<string, object>)editorDictionary["defaultOptions"];
            }
            else
            {
                // Otherwise a new ExpandoObject is stored first and then filled below through the
                // same reference.
                editorDictionary["defaultOptions"] = (defaultOptions = new ExpandoObject());
            }
            // These three keys are always overwritten, whatever values they held before.
            defaultOptions["dynamicListSubscriber"] = "mdcPlaceholder";
            defaultOptions["dynamicListRootAncestorOffset"] = 5;
            defaultOptions["dynamicListFilterMode"] = 1;
        }

        /// <summary>
        /// Configures the placeholders that are applicable to metadatacard
        /// </summary>
        public IEnumerable<ClientPlaceholderCommand> GetPlaceholderCommands(IConfigurationRequestContext context)
        {
            // Yield order becomes the order of the list GetCommands builds. This is the only
            // Complex entry and the only one taking Object input; its parameter is a property
            // definition suggested through PropertyDefs.
            yield return new ClientPlaceholderCommand
            {
                Command = "PROPERTY",
                CommandTypes = ClientPlaceholderCommand.Types.Complex,
                StructureType = MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemPropertyDef,
                InputTypes = ClientPlaceholderCommand.Inputs.Object,
                OutputType = ExpansionContextType.Undefined,
                OptionConstructor = ClientPlaceholderOptionConstructor.PropertyDefs,
                SuggestOptions = true,
                Name = "Property",
                ValueFormat = ClientPlaceholderCommand.Formats.ParamOnly,
                LabelFormat = ClientPlaceholderCommand.Formats.ParamOnly,
                Chainable = false
            };
            // The remaining entries are Simple, take no input and each declares a concrete
            // OutputType; CanBeFollowed and CanBePreceded are not set, so they keep the
            // ClientPlaceholderCommand defaults.
            yield return new ClientPlaceholderCommand
            {
                Command = "FILENAME",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.Text,
                Name = "FileName",
                Chainable = false
            };

            yield return new ClientPlaceholderCommand
            {
                Command = "FILENAMEWITHEXTENSION",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.Text,
                Name = "FileNameWithExtension",
                Chainable = false
            };
          
            yield return new ClientPlaceholderCommand
            {
                Command = "CURRENTTIME",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.Timestamp,
                Name = "Now",
                Chainable = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "CURRENT_USER",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.ValueListItem,
                Name = "CurrentUser",
                Chainable = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "TODAY",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.Date,
                Name = "Today",
                Chainable = false
            };

        }
    }
}
