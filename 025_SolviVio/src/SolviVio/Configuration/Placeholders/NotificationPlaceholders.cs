/*
 * Lists the placeholder commands available in notification texts, for use as the
 * TPlaceholderCommandsProvider of PlaceholderText<T>; its GetCommands creates a new instance and
 * copies this enumeration into a list. The iterator builds new command objects on every
 * enumeration and never reads the request context, so each call yields the same fixed sequence.
 * Unlike the metadata card provider, this class does not implement IJsonConfEditor, so
 * PlaceholderText<T> adds no dynamic-list options for it. Every entry takes no input, declares
 * OutputType None, and is marked as unable to chain, follow or precede another command.
 */
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace SolviVio.Configuration.Placeholders
{
    /// <summary>
    /// Configuration of standard placeholders for notification display.
    /// </summary>
    public class NotificationPlaceholders : IClientPlaceholderCommandsProvider
    {
        /// <inheritdoc/>
        public IEnumerable<ClientPlaceholderCommand> GetPlaceholderCommands(IConfigurationRequestContext context)
        {
            // Complex form: the parameter is a property definition chosen from PropertyDefs
            // suggestions, and both the inserted value and the label show only that parameter.
            // Unlike the metadata card PROPERTY, which takes Object input and has Undefined
            // output, this one takes no input, has OutputType None and explicitly forbids
            // combination with other commands.
            yield return new ClientPlaceholderCommand
            {
                Command = "PROPERTY",
                CommandTypes = ClientPlaceholderCommand.Types.Complex,
                StructureType = MFMetadataStructureItem.MFMetadataStructureItemPropertyDef,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                OptionConstructor = ClientPlaceholderOptionConstructor.PropertyDefs,
                SuggestOptions = true,
                Name = "Property",
                ValueFormat = ClientPlaceholderCommand.Formats.ParamOnly,
                LabelFormat = ClientPlaceholderCommand.Formats.ParamOnly,
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // Complex OBJTYPE picks an object type from ObjTypes options. Its label uses the
            // ObjType format instead of ParamOnly, while the inserted value is still the parameter
            // alone.
            yield return new ClientPlaceholderCommand
            {
                Command = "OBJTYPE",
                CommandTypes = ClientPlaceholderCommand.Types.Complex,
                StructureType = MFMetadataStructureItem.MFMetadataStructureItemObjectType,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                OptionConstructor = ClientPlaceholderOptionConstructor.ObjTypes,
                SuggestOptions = true,
                Name = "ObjType",
                ValueFormat = ClientPlaceholderCommand.Formats.ParamOnly,
                LabelFormat = ClientPlaceholderCommand.Formats.ObjType,
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // The same Command text is yielded again as a Simple entry with no parameter. The list
            // therefore holds both forms of OBJTYPE under one Name, and a lookup by Command alone
            // finds two entries that differ in CommandTypes.
            yield return new ClientPlaceholderCommand
            {
                Command = "OBJTYPE",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "ObjType",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // OLDPROPERTY sets neither SuggestOptions nor ValueFormat, so both keep the
            // ClientPlaceholderCommand defaults, unlike PROPERTY above, which sets both.
            yield return new ClientPlaceholderCommand
            {
                Command = "OLDPROPERTY",
                CommandTypes = ClientPlaceholderCommand.Types.Complex,
                StructureType = MFMetadataStructureItem.MFMetadataStructureItemPropertyDef,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                OptionConstructor = ClientPlaceholderOptionConstructor.PropertyDefs,
                Name = "OldProperty",
                LabelFormat = ClientPlaceholderCommand.Formats.ParamOnly,
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // The parameter here is a workflow state from WorkflowStates options, with its label
            // in WorkflowState format; like OLDPROPERTY, it leaves SuggestOptions and ValueFormat
            // at their defaults. This is the last of the four Complex entries.
            yield return new ClientPlaceholderCommand
            {
                Command = "USERCAUSEDWORKFLOWSTATE",
                CommandTypes = ClientPlaceholderCommand.Types.Complex,
                StructureType = MFMetadataStructureItem.MFMetadataStructureItemState,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                OptionConstructor = ClientPlaceholderOptionConstructor.WorkflowStates,
                Name = "UserCausedState",
                LabelFormat = ClientPlaceholderCommand.Formats.WorkflowState,
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // From here on each entry is Simple with no StructureType or OptionConstructor, so it
            // is inserted as a bare command with no parameter to choose.
            yield return new ClientPlaceholderCommand
            {
                Command = "OBJID",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "ID",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "OBJTITLE",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "ObjTitle",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // Link commands start here. Their position matters only as their order in the list
            // GetCommands builds, since no entry in this provider refers to another.
            yield return new ClientPlaceholderCommand
            {
                Command = "MFILESURL",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "UrlToVersion",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "MFILESURLTOVERSION",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "UrlToVersion",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // In this pair and the two below, the plain Command has a Name containing Latest and
            // its TOVERSION counterpart a Name containing Version; apart from Command and Name the
            // six entries are identical.
            yield return new ClientPlaceholderCommand
            {
                Command = "WEBURL",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "UrlToLatestClassicWeb",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "WEBURLTOVERSION",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "UrlToVersionClassicWeb",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "VNEXTWEBURL",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "UrlToLatestWeb",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "VNEXTWEBURLTOVERSION",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "UrlToVersionWeb",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "MOBILEURL",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "UrlToLatestMobile",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "MOBILEURLTOVERSION",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "UrlToVersionMobile",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // Name-with-link commands come as PLAIN and HTML variants; this pair and the
            // HYPERLINKFRAGMENT pair below differ only in Command and Name.
            yield return new ClientPlaceholderCommand
            {
                Command = "NAMEWITHLINKPLAIN",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "NameAndSeparateLink",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "NAMEWITHLINKHTML",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "NameWithHtmlLink",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "HYPERLINKFRAGMENTHTML",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "NameAndLinksHtml",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "HYPERLINKFRAGMENTPLAIN",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "NameAndLinks",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // Vault name and GUID entries follow; apart from Command and Name they match every
            // other Simple entry here.
            yield return new ClientPlaceholderCommand
            {
                Command = "VAULTNAME",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "VaultName",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "VAULTGUID",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "VaultGuid",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "INTERNALID",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "InternalID",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // TIMESTAMP has OutputType None here, whereas the metadata card provider's CURRENTTIME
            // declares Timestamp output; the two providers set their result types independently.
            yield return new ClientPlaceholderCommand
            {
                Command = "TIMESTAMP",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "Timestamp",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // From this entry on, several Name values contain spaces; nothing in these providers
            // limits the format of Name.
            yield return new ClientPlaceholderCommand
            {
                Command = "CAUSEDBYACCOUNT",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "Caused by account",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // CAUSEDBY and CAUSEDBYACCOUNT are separate entries with distinct Command and Name, so
            // both appear in the list GetCommands returns.
            yield return new ClientPlaceholderCommand
            {
                Command = "CAUSEDBY",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "Caused by",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // FILENAME also appears in the metadata card provider with OutputType Text. Here it
            // follows this provider's pattern: OutputType None and no combination with other
            // commands.
            yield return new ClientPlaceholderCommand
            {
                Command = "FILENAME",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "FileName",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "ROLLEDBACKTOVERSION",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "Rolled back to version",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // Notification rule name and rule ID form another pair that differs only in Command
            // and Name.
            yield return new ClientPlaceholderCommand
            {
                Command = "NOTIFICATIONRULENAME",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "Notification rule name",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "NOTIFICATIONRULEID",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "Notification rule ID",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "OBJVER",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "Version",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // Unlike PROPERTY, this is a Simple entry whose property is fixed in the Command text
            // itself, so no option list or parameter is involved.
            yield return new ClientPlaceholderCommand
            {
                Command = "PROPERTY_-110",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "All referred objects",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "EVENTID",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "EventID",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // This entry, NAMEWITHLINKHTML and HYPERLINKFRAGMENTHTML are the only Commands here
            // that mark HTML in their text; their OutputType is still None, like all the others.
            yield return new ClientPlaceholderCommand
            {
                Command = "VERSION_COMMENT_HTML",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "VersionCommentHtml",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // Approve and reject links form a pair that differs only in Command and Name.
            yield return new ClientPlaceholderCommand
            {
                Command = "MFILESURLAPPROVE",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "ApproveLink",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            yield return new ClientPlaceholderCommand
            {
                Command = "MFILESURLREJECT",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "RejectLink",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
            // LINKURL is the last yield; the iterator ends after it, so every enumeration has the
            // same length and order.
            yield return new ClientPlaceholderCommand
            {
                Command = "LINKURL",
                CommandTypes = ClientPlaceholderCommand.Types.Simple,
                InputTypes = ClientPlaceholderCommand.Inputs.None,
                OutputType = ExpansionContextType.None,
                Name = "LinkUrl",
                Chainable = false,
                CanBeFollowed = false,
                CanBePreceded = false
            };
        }
    }
}
