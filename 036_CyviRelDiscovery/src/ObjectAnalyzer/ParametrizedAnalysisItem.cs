/*
 * Top level of an analysis specification: a list of input parameters plus the root AnalysisItem of
 * the pipeline. Each Parameter is a variable declaration that carries a fixed value. The root item
 * may branch through OnSuchItems into nested AnalysisItems. Component passes this object, read
 * from Configuration.ParametrizedAnalysisItem, to InstructionCompiler to build the procedure it
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    // Special case AnalysisItem with parameters
    [DataContract]
    [Serializable]
    public class ParametrizedAnalysisItem
    {
        /// <summary>
        /// Starts empty, and an empty list means the instance needs no input parameters.
        /// </summary>
        [DataMember(Name = "parameters", IsRequired = false)]
        [JsonConfEditor(Label = "Input Parameters", HelpText = "Formal, vault or use case specific configuration input parameters required by this Object Analyzer instance. \r\n\r\nBefore using this object analyzer instance, you must input all the required input parameters (if any). If the list of Input Parameters is empty (showing only the \"Add variable\" link), there are no required input parameters.The reason for input parameters is that some general-purpose object analysis instances (effectively analysis pipelines) may require providing some vault or metadata structure specific information as high-level configuration parameters. For instance, identifying contracts from an external repository may require pointing out which classes in the vault metadata structure establish the contract-like documents.\r\n\r\nTechnically, parameters are provided as variable definitions. For details, please consult the configuration instructions of the particular instance configuration.")]
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
        
        /// <summary>
        /// With the data contract serializer, members without an Order are written first, so
        /// parameters come before analysisItem.
        /// </summary>
        [DataMember(Name = "analysisItem", IsRequired = false, Order = 5)]
        [JsonConfEditor(Label = "Analysis Steps", HelpText = "Technical specification of the analytics pipeline implemented by this Object Analyzer instance. \r\n\r\nWhen using a predefined instance configuration to accomplish some specific analysis task, you usually should not have to modify these settings. In such cases, i.e. not developing the analysis pipeline by yourself, you only have to provide the required Input Parameters (if any). Further, if interactive intelligence service use case is to be supported (e.g. analyze vault and external repository objects manually), you also have to specify the General Settings, including the Suggestions mappings.")]
        public AnalysisItem AnalysisItem { get; set; } = new AnalysisItem(); 
    }
}
