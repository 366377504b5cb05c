/*
 * Describes one node of the analysis tree: the variables to declare, the actions to run and the
 * conditional branches to evaluate. Each OnSuchItems entry holds its own Then and Else
 * AnalysisItem, so nodes nest to any depth.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    [DataContract]
    [Serializable]
    public class AnalysisItem
    {
        /// <summary>
        /// Enabled by default in both the initializer and the editor.
        /// </summary>
        [DataMember(Name = "enabled", IsRequired = false)]
        [JsonConfEditor(Label = "Enabled", DefaultValue = true)]
        public bool Enabled { get; set; } = true;
       
        /// <summary>
        /// All three lists start empty rather than null, so a new node declares nothing, runs no
        /// actions and has no branches.
        /// </summary>
        [DataMember(Name = "variables", IsRequired = false)]
        [JsonConfEditorAttribute(Label = "Set Variables", HelpText = "Source information and filter objects, declared as variables that can be referenced in actions and in conditional statements. ")]
        public List<Variable> Variables { get; set; } = new List<Variable>();

        // [One]
        [DataMember(Name = "actions", IsRequired = false)]
        [JsonConfEditorAttribute(Label = "Perform Actions", HelpText = "The actions to be performed to the object at hand. Most importantly, this includes suggesting metadata values.")] 
        public List<Action> Actions { get; set; } = new List<Action>();

        // [One -> Many]
        [DataMember(Name = "onSuchItems", IsRequired = false)]
        [JsonConfEditorAttribute(Label = "Act Conditionally", ChildName = "On Such Items", HelpText = "Conditional processing, based on the evaluation of the information items with respect to the object at hand. \r\n\r\nNote that conditional processing may include several layers of conditional processing.")]
        public List<OnSuchItems> OnSuchItems { get; set; } = new List<OnSuchItems>();
    }
}
