/*
 * Stores the settings of one analyzer instance: display name, description, alias, the enabled
 * switch and the analysis specification that Component compiles. Only vault administrators may
 * change the first four members.
 */
using CyviRel.Discovery.ObjectAnalyzer;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;
using SolviVio.Configuration;
using System.Runtime.Serialization;
using System;

namespace CyviRel.Discovery.ObjectAnalyzerService
{
    [Serializable]
    public class Configuration: IIntelligenceComponentConfiguration, IInstanceConfiguration
    {
        /// <summary>
        /// The code default "&lt;New Configuration&gt;" differs from the editor default, which is
        /// empty, and MaxLength limits the name to 100 characters in the editor.
        /// </summary>
        [DataMember(Name = "displayName", IsRequired = false, Order = 1)]
        [TextEditor(Label = "Display Name", DefaultValue = "", MaxLength = 100)] 
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string DisplayName { get; set; } = "<New Configuration>";
        
        [DataMember(Name="description", IsRequired=false, Order = 2)]
        [TextEditor(Label = "Description", DefaultValue = "")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string Description { get; set; } = "";
        
        [DataMember(Name="alias", IsRequired=false, Order = 3)]
        [TextEditor(Label = "Alias Name", DefaultValue = "")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string Alias { get; set; } = "";
        
        /// <summary>
        /// False by default, so a new instance compiles no procedure and extracts nothing until it
        /// is enabled.
        /// </summary>
        [DataMember(Name = "enabled", IsRequired = false, Order = 4)]
        [JsonConfEditor(Label = "Enabled", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool Enabled { get; set; } 
        
        /// <summary>
        /// Starts with no parameters and an empty root item, so a newly created configuration gives
        /// Component a non-null specification.
        /// </summary>
        [DataMember(Name = "parametrizedAnalysisItem", IsRequired = false, Order = 5)]
        [JsonConfEditor(Label = "Analysis Specification", HelpText = "The analysis specification, including the use case or context-specific input parameters and the analysis steps.")]
        public ParametrizedAnalysisItem ParametrizedAnalysisItem { get; set; } = new ParametrizedAnalysisItem();   
    }
}
