/*
 * Supplies the editor members for a dictionary of sensitivity flags, one member per known flag,
 * keyed by flag id. Each member's label and help text are resolved from resources, and its default
 * is the empty value of the member type. Members come back ordered by resolved label.
 */
using System.Collections.Generic;
using SolviVio.Configuration.JsonEditor;
using SolviVio.Configuration.JsonEditor.ResourceHandling;
using SolviVio.Configuration.Logging.NLog.Resources;

namespace SolviVio.Configuration.Logging.NLog.Configuration
{
    /// <summary>
    /// An editor for a sensitivity flag.
    /// </summary>
    [UsesNLogResourceManager]
    public class SensitivityFlagEditor
        : IObjectEditorMembersProvider
    {
        /// <inheritdoc />
        public IEnumerable<ObjectEditorMember> GetMembers(
            System.Type memberType,
            SolviVio.Configuration.AdminConfigurations.IConfigurationRequestContext context,
            System.Resources.ResourceManager resourceManager)
        {
            // Keys are labels, so the values come out in label order. Two flags resolving to the
            // same label make Add throw ArgumentException.
            var retVal = new SortedList<string, ObjectEditorMember>();
            foreach (var flag in SensitivityFlag.GetAll())
            {
                // Label.
                string label = ResourceMarker.ResolveText(flag.Name, "", resourceManager);
                // No label from the flag's own name, so try a per-flag translation key.
                if (string.IsNullOrEmpty(label))
                {
                    // Use translation resource.
                    var translationKey = "$$SensitivityFlag_" + flag.Id + "_Label";
                    label = ResourceMarker.ResolveText(translationKey, "", resourceManager);
                    // Getting the key itself back counts as unresolved, so the flag id becomes the
                    // label.
                    if (string.IsNullOrEmpty(label) || translationKey == label)
                        label = flag.Id;
                }

                // Help text
                var helpText = ResourceMarker.ResolveText(flag.Description, "", resourceManager);
                if (string.IsNullOrEmpty(helpText))
                {
                    // Use translation resource.
                    var translationKey = "$$SensitivityFlag_" + flag.Id + "_HelpText";
                    helpText = ResourceMarker.ResolveText(translationKey, "", resourceManager);
                    // Null help text leaves the member without help.
                    if (string.IsNullOrEmpty(helpText) || translationKey == helpText)
                        helpText = null;
                }

                // Activator.CreateInstance on a value type yields its default, so a bool member
                // defaults to false; reference types default to null.
                var defaultValue = memberType.IsValueType ? System.Activator.CreateInstance(memberType) : null;
                // The member key is the flag id, which becomes the dictionary key in the saved
                // configuration.
                retVal.Add(label, new ObjectEditorMember()
                {
                    Key = flag.Id,
                    Attributes = new List<System.Attribute>()
                    {
                        new JsonConfEditorAttribute()
                        {
                            Label = label,
                            HelpText = helpText,
                            DefaultValue = defaultValue
                        }
                    }
                }) ;
            }
            return retVal.Values;
        }
    }
}
