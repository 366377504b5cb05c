/*
 * Adds one fixed VariableValue, created non-null, to the name and description from
 * VariableDeclaration; ParametrizedAnalysisItem.Parameters holds these entries.
 */
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
    [Serializable]
    [DataContract]
    public class Parameter : VariableDeclaration
    {
        [DataMember(Name = "variableFixedValue", IsRequired = false)]
        [JsonConfEditor(Label = "Set Value")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public VariableValue VariableValue { get; set; } = new VariableValue();

    }
}
