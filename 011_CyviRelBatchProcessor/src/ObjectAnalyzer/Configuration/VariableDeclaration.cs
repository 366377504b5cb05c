/*
 * Base of Variable and Parameter, holding the $-prefixed name and an optional description that
 * both share. The editor mask ^\$\w+$ accepts $DocumentClass but rejects DocumentClass and
 * $Doc-Class. PreviewableTextEditor refers to the serialized key "name", not to the property name
 * VariableName, so the two must be kept in step if that key changes.
 */
using SolviVio.Configuration;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    [Serializable]
    [DataContract]
    [PreviewableTextEditor(NameMember = "name")]
    public class VariableDeclaration
    {
        [DataMember(Name = "name", IsRequired = false)]
        [JsonConfEditor(Label = "Variable Name", RegExMask = "^\\$\\w+$", HelpText = "Case sensitive, programming language kind of variable name such as $DocumentClass or $RecentObjFilter. Depending on its type, this variable will then specify a given static value, receive the value extracted locally or requested from other service (still analyzing the object at hand), specify an object filter, or specify a literal context filter.\r\n\r\nNote that a variable with extracted or requested content may have zero, one, or more values.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string VariableName { get; set; }

        [DataMember(Name = "description", IsRequired = false)]
        [JsonConfEditor(Label = "Description", HelpText = "Optional and informal, human-understandable description.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string Description { get; set; }
    }
}
