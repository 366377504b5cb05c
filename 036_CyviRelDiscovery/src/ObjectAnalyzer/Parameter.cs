using System;
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    /// <summary>
    /// A variable declaration with a fixed test value, used to supply instance-specific inputs.
    /// </summary>
    [DataContract]
    [Serializable]
    public class Parameter : VariableDeclaration
    {
        /// <summary>
        /// Parameters = Test configuration. Specify the values for the parameter
        /// declarations like Variables, suitable for answering what-if scenarios for the 
        /// analysis procedure at hand.
        /// </summary>
        [DataMember(Name = "variableFixedValue", IsRequired = false)]
        [JsonConfEditor(Label = "Set Value")] 
        public VariableValue VariableValue { get; set; } = new VariableValue();
    }
}
