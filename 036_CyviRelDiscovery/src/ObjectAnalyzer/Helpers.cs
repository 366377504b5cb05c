/*
 * Declares serializable enums for object analyzer configuration: plain data types, sources for a
 * variable's value, action item types, confidence levels and variable item kinds. Every member
 * carries a JsonConfEditor label for configuration editing except those of MfPlainDataType.
 */
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.ObjectIndexer;
using SolviVio.Configuration.JsonAdaptor;
using MfOaBoolExpParser;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using SolviVio.Configuration;
using CyviRel.Discovery.Scripting;
using CyviRel.Discovery.Helpers;
using CyviRel.Extensibility.Applications;
using MFilesAPI;
using CyviRel.Discovery.BatchProcessor.Components;
using static CyviRel.Discovery.VariableItem;
using SolviVio.Configuration.Mvc;
using SolviVio.Configuration.EmbedGenerationTools.Attributes;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    /// <summary>
    /// This enum has no editor labels, unlike the other enums here.
    /// </summary>
    [Serializable]
    public enum MfPlainDataType
    {
        Boolean,
        Date,
        Integer,
        Real,
        Text
    }

    /// <summary>
    /// Each Static member gives a fixed value of one type or none. ValuesOfExistingVariable takes
    /// its value from another variable instead.
    /// </summary>
    [Serializable]
    public enum MfVariableOrDataType
    {
        [JsonConfEditor(Label = "No Value")]
        StaticEmpty,
        [JsonConfEditor(Label = "Boolean Value")]
        StaticBooleanValue,
        [JsonConfEditor(Label = "Date Value")]
        StaticDateValue,
        [JsonConfEditor(Label = "Integer Value")]
        StaticIntegerValue,
        [JsonConfEditor(Label = "Real Value")]
        StaticRealValue,
        [JsonConfEditor(Label = "Text Value")]
        StaticTextValue,
        [JsonConfEditor(Label = "Value List Value(s)")]
        StaticValueListValues,
        [JsonConfEditor(Label = "Value of Existing Variable")]
        ValuesOfExistingVariable
    }

    [Serializable]
    public enum ActionItemType
    {
        [JsonConfEditor(Label = "None")]
        None,
        [JsonConfEditor(Label = "Suggest Metadata")]
        SuggestMetadata,
        [JsonConfEditor(Label = "Echo Developer Information.")]
        EchoDesignerInformation
    }

    /// <summary>
    /// The first four members rise from low to fact confidence. The last one defers to the referred
    /// variable's confidence instead of naming a level.
    /// </summary>
    [Serializable]
    public enum AssertedConfidence
    {
        [JsonConfEditor(Label = "Low Confidence")]
        LowConfidence,
        [JsonConfEditor(Label = "Moderate Confidence")]
        ModerateConfidence,
        [JsonConfEditor(Label = "High Confidence")]
        HighConfidence,
        [JsonConfEditor(Label = "Fact Confidence")]
        FactConfidence,
        [JsonConfEditor(Label = "Referred Variable Confidence")]
        UseRequestedVariableConfidence
    }


    /// <summary>
    /// Selects where a variable item's value comes from, from empty or static values to object
    /// properties, other services, local rules or a property filter.
    /// </summary>
    [Serializable]
    public enum VariableItemType
    {
        [JsonConfEditor(Label = "Empty")]
        Empty,
        [JsonConfEditor(Label = "Static Value")]
        StaticValue,
        [JsonConfEditor(Label = "Object's Property Value")]
        ObjectPropertyValue,
        [JsonConfEditor(Label = "Value from Other Service")]
        RequestedValuesFromOtherService,
        [JsonConfEditor(Label = "Local Custom Rule")]
        CustomInformationExtractionRulesSpecifiedLocally,
        [JsonConfEditor(Label = "Property Filter")]
        PropertyFilter
    }

 
}
