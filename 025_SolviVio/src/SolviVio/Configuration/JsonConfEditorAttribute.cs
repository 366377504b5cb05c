using System;
using System.ComponentModel;
using System.Linq;
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Attribute controlling UI behavior within the JSON configuration editor.
    /// </summary>
    /// <remarks>
    /// Usage:
    /// <code>
    /// public class MyClass
    /// {
    ///     public string PropertyWithDefaultEditor;
    /// 
    ///     [JsonConfEditor(TypeEditor = "textfield", Hidden = true, HelpText = "My property's tooltip.")]
    ///     public string PropertyWithCustomEditor;
    /// }
    /// </code>
    /// </remarks>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class JsonConfEditorAttribute
        : Attribute, IJsonConfEditorAttr
    {
        /// <summary>
        /// The type editor to use when rendering type/value.
        /// </summary>
        /// <remarks>
        /// Supported values:
        /// - group: renders a group of properties, incl. parent-wizards
        /// - list-with-dropdown: renders a string selection list based on NameMember and Options, uses a Select2 dropdown for type-ahead functionality
        /// - list-editor: renders a complex list with expandable elements and disables copying
        /// - formview: overrides the tabview and renders properties as a list
        /// - tabview: view and edit the type/value as a tabbed view
        /// - textfield: edit a string/primitive value in a HTML input field
        /// - textarea: edit a string/primitive value in a textarea
        /// - checkbox: display a checkbox for a bool value
        /// - password: render the string in a textfield with password masking
        /// - pagemanager: for use in the AllPagesConfiguration type of managing UI elements
        /// - dragndrop: for use in reordering lists and similar 
        /// - list-editor: default list editor for an array
        /// - adapter-list: renders an editable flat list of complex object values
        /// - complex-kvp: display an object as a group, with first property as editable label
        /// - radio: renders enum as radioboxes based on custom Options (null equals "inherit" as the first value, must include in Options!)
        /// - custom-string-options: render string against a custom options list (used for example on Fields to allow "List") 
        /// - unknown: render unkown type
        /// </remarks>
        public string TypeEditor { get; set; }

        /// <summary>
        /// Treat the specified type as if it extends another type and inherits the specified TypeEditor as a default.
        /// </summary>
        /// <remarks>
        /// Useful for example to provide an enhanced piece of UI for a core .NET class that would otherwise not support 
        /// specifying the type editor.
        /// </remarks>
        public string ExtendsEditor { get; set; }

        /// <summary>
        /// Set this property on array, dictionary and similar object types to specify the type editor of the child elements.
        /// </summary>
        /// <remarks>
        /// Supported values:
        /// - list-editor: default list editor for an array
        /// - adapter-list: renders an editable flat list of complex object values
        /// - complex-kvp: display an object as a group, with first property as editable label
        /// </remarks>
        public string ChildTypeEditor { get; set; }

        /// <summary>
        /// Set this to override the default child naming convention.
        /// </summary>
        /// <remarks>
        /// Usage:
        /// <code>
        /// [JsonConfEditor(ChildTypeEditor = "complex-kvp", ChildName = "MFilesWebServerCustomHeader")]
        /// public List&lt;Tuple&lt;String, String>> CustomHeaders = new List&lt;Tuple&lt;String, String>>();
        /// </code>
        /// </remarks>
        public string ChildName { get; set; }

        /// <summary>
        /// The label to use when rendering the value.
        /// </summary>
        /// <remarks>
        /// When left blank, the default label will be the name of the member/property.
        /// </remarks>
        public string Label { get; set; }

        /// <summary>
        /// For complex-kvp type editor, this specifies the member to use as the label.
        /// </summary>
        public string NameMember { get; set; }

        /// <summary>
        /// For complex-kvp type editor, this specifies the member to use as the value. This will be filled after the NameMember.
        /// </summary>
        public string ValueMember { get; set; }

        /// <summary>
        /// Default value, if property is not otherwise set.
        /// </summary>
        /// <remarks>
        /// The default value for C# member will be written in a comment, above the value. Property default values
        /// must be specified via this attribute.
        /// </remarks>
        public Object DefaultValue { get; set; }

        /// <summary>
        /// The help text that should appear alongside the editor.
        /// </summary>
        public string HelpText { get; set; }

        /// <summary>
        /// An optional, string resource identifier to use when there is no <see cref="HelpText" />.
        /// </summary>
        public string HelpTextResourceId { get; set; }


        /// <summary>
        /// <para>The string that should be prepended to the value of generated resource identifiers, followed by '.' and then
        /// the name of the member that's being defined, e.g. 'label', 'defaultValue', 'hideWhen' etc. If
        /// this property is unspecified, the generated resource identifiers will not be used.
        /// </para> 
        /// 
        /// <para>This property has no effect unless require-external-identifiers.js has been used to
        /// push inline strings to an external resource file.
        /// </para>
        /// </summary>
        public String ResourceIdPrefix { get; set; }

        /// <summary>
        /// Specify a documentation URL to link to when there is a nontrivial value or control.
        /// </summary>
        [Obsolete("This property was never implemented and is unused. It will be removed in a future release.")]
        public string DocReference { get; set; }

        /// <summary>
        /// Specify this to indicate that the type/value uses an adapter where the UI may be large and require custom
        /// formatting settings. The whole adapter editor will then be shown and the members within the .TypedValue object
        /// will be written adjacently in the JSON structure.
        /// </summary>
        /// <remarks>
        /// Used on the ComponentConnector.UIDesigner to turn off the value editor property group
        /// header.
        /// </remarks>
        public bool UsesAdapter { get; set; }

        /// <summary>
        /// Specify to hide the property (TypedValue object).
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// Specify to hide the property (TypedValue) when a conditional (JSONPath) expression is met.
        /// </summary>
        public string HideWhen { get; set; }

        /// <summary>
        /// Specify to show the property (TypedValue) when a conditional (JSONPath) expression is met.
        /// </summary>
        public string ShowWhen { get; set; }

        /// <summary>
        /// A list of options for UI components that select from a list. Should deserialize to an array of EnumOption objects.
        /// </summary>
        public string Options { get; set; }

        /// <summary>
        /// Specify to default to not copying the value of the property when the type/value is initialized.
        /// </summary>
        public bool ClearOnCopy { get; set; }

        /// <summary>
        /// Regular expression to validate the .TypedValue object against.
        /// </summary>
        public string RegExMask { get; set; }

        /// <summary>
        /// Specify to require to fill-in the .TypedValue object before saving.
        /// </summary>
        public bool IsRequired { get; set; }

        /// <summary>
        /// Treat the class/type as if it is a member of a list.
        /// </summary>
        /// <remarks>
        /// Used to retun the correct ui editor ie. for a dropdown list of metadata,
        /// the metadata members will use the metadata editor as the only options.
        /// </remarks>
        public bool ForceLeafBehavior { get; set; }

        /// <summary>
        /// Treat the class/type as if it is a member of a list and require a type/value entry for the 
        /// items in the list (children of array).
        /// </summary>
        /// <remarks>
        /// Used for to tell the admin that the value is an array,
        /// where children are mandatory in order to display the items in the list.
        /// </remarks>
        public bool ForceChildLeafBehavior { get; set; }

        /// <summary>
        /// Specifies whether method/member/events/property children will used non-public attributes. 
        /// </summary>
        /// <remarks>
        /// Used to specify that any non public method/members/events/properties will have their child
        /// attributes parsed when generating the Json structure.
        /// </remarks>
        public bool UseNonPublicMembers { get; set; } = false;

        /// <summary>
        /// When true, tells the Admin UI that the property and value should be able to present commenting UI options.
        /// </summary>
        /// <remarks>
        /// When true, the comment or commentedProperties in the typeEditorSettings indicates to the Admin UI that
        /// the type/value editor should have commenting options made available to it.
        /// </remarks>
        public bool Commentable { get; set; } = true;

        /// <summary>
        /// Specify to provide a list of options (children) for a type/value object.
        /// </summary>
        /// <returns>When HasOptions() returns true, an expando object with the definition of the options, or a list of them when Options holds a JSON array.</returns>
        public virtual dynamic GetOptions()
        {
            // Options may hold a JSON array or object; invalid text makes
            // DeserializeObject throw here.
            if (false == String.IsNullOrWhiteSpace(Options))
            {
                return JsonConvert.DeserializeObject(Options, typeof(ExpandoObject), new ExpandoObjectConverter());
            }

            // Callers get an empty object rather than null when no options are set.
            return new ExpandoObject();
        }

        /// <summary>
        /// Check whether options are specified
        /// </summary>
        /// <returns>When true, GetOptions() should be called to retrieve the JSON child editor in a ExpandoObject</returns>
        public virtual bool HasOptions()
        {
            return false == String.IsNullOrWhiteSpace(Options);
        }

        /// <summary>
        /// Check whether an expando object has attributes defined.
        /// </summary>
        /// <param name="expando">The expando object to inspect.</param>
        /// <param name="key">The key to check for existance.</param>
        protected static bool HasAttr(ExpandoObject expando, string key)
        {
            // ExpandoObject always implements this dictionary interface, so the cast cannot yield
            // null for a non-null argument.
            return (expando as System.Collections.Generic.IDictionary<string, object>).ContainsKey(key);
        }
    }
}
