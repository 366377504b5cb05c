/*
 * Describes one configurable analysis step: an on/off switch, the variables it declares, the
 * actions it performs on the object at hand, and nested conditional blocks that can contain
 * further layers of the same kind. Each list starts empty rather than null, so code that builds an
 * item can add to it directly. Every member may be changed only by a privileged user.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    [Serializable]
    [DataContract]
    public class AnalysisItem
    {
        /// <summary>
        /// Both the editor default and the initializer are true, so a new item is active unless it
        /// is switched off.
        /// </summary>
        [DataMember(Name = "enabled", IsRequired = false), JsonConfEditor(Label = "Enabled",
             DefaultValue = true),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// The variables declared here can be referenced from the actions and from the conditions
        /// of the nested blocks.
        /// </summary>
        [DataMember(Name = "variables", IsRequired = false), JsonConfEditor(Label = "Set Variables",
             HelpText = "Source information and filter objects, declared as variables that can be referenced in actions and in conditional statements. "),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public List<Variable> Variables { get; set; } = new List<Variable>();

        [DataMember(Name = "actions", IsRequired = false),
         JsonConfEditor(
             Label = "Perform Actions",
             HelpText = "The actions to be performed to the object at hand. Most importantly, this includes suggesting metadata values."),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public List<Action> Actions { get; set; } = new List<Action>();

        /// <summary>
        /// ChildName sets the editor label for each entry of this list to "On Such Items".
        /// </summary>
        [DataMember(Name = "onSuchItems", IsRequired = false),
         JsonConfEditor(Label = "Act Conditionally",
             ChildName = "On Such Items",
             HelpText = "Conditional processing, based on the evaluation of the information items with respect to the object at hand. \r\n\r\nNote that conditional processing may include several layers of conditional processing."),
         Security(ChangeBy = SecurityAttribute.UserLevel.PrivilegedUser)]
        public List<OnSuchItems> OnSuchItems { get; set; } = new List<OnSuchItems>();
    }
}
