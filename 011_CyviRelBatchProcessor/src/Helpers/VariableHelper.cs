/*
 * Converts configured input parameters into named variable assignments, each value wrapped as a
 * metadata suggestion with an empty term and a confidence taken from the parameter's asserted
 * level. ParseParameters walks the parameters in configuration order, validating each with
 * ValidParamNameAndBaseValue and dropping the first character of its name. A parameter that copies
 * another variable's values can only see assignments made by earlier parameters, so configuration
 * order matters. CalculateConfidenceFromEnum supplies the numeric confidence and throws on an
 * unmapped level.
 */
namespace CyviRel.BatchProcessor.Helpers;
using System;
using System.Collections.Generic;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using MfOaBoolExpParser;
using CyviRel.Extensibility.IntelligenceServices;

/// <summary>
/// Holds only static members; no instance state is used.
/// </summary>
public class VariableHelper
{
    /// <summary>
    /// validationErrorMsgs is overwritten by every validation, so on return it holds the message
    /// from the last validated parameter. A later valid parameter resets it to an empty string,
    /// while StaticEmpty and unrecognised types leave it as it was.
    /// </summary>
    public static VariableValueList ParseParameters(List<Parameter> parameterConfiguration, out string validationErrorMsgs)
    {
        VariableValueList variableValuePairs = new VariableValueList();
        validationErrorMsgs = "";

        foreach (Parameter paramconfig in parameterConfiguration)
        {
            // A missing value is only reported through the message; nothing is added for it.
            if (paramconfig.VariableValue == null) { ValidParamNameAndBaseValue(paramconfig, out validationErrorMsgs); continue; }
            switch (paramconfig.VariableValue.Type)
            {
                case MfVariableOrDataType.StaticBooleanValue:
                    if (ValidParamNameAndBaseValue(paramconfig, out validationErrorMsgs))
                    {
                        // Confidence is computed after validation, so an unmapped confidence level
                        // throws out of ParseParameters.
                        double confidenceValue = CalculateConfidenceFromEnum(paramconfig.VariableValue.MetadataValueConfidence);
                        // The first character is dropped from the name, so "$amount" is stored as
                        // "amount"; a one-character name becomes an empty string.
                        variableValuePairs.assignments.Add(new VariableValueAssignment(paramconfig.VariableName.Substring(1, paramconfig.VariableName.Length - 1), new BooleanValueMetadataSuggestion("", paramconfig.VariableValue.FixedBoolValue, confidenceValue)));
                    }
                    break;
                case MfVariableOrDataType.StaticDateValue:
                    if (ValidParamNameAndBaseValue(paramconfig, out validationErrorMsgs))
                    {
                        double confidenceValue = CalculateConfidenceFromEnum(paramconfig.VariableValue.MetadataValueConfidence);
                        // FixedDateValue is nullable, and .Value throws InvalidOperationException
                        // when it has no value. Year, month and day each fit in a UInt16.
                        variableValuePairs.assignments.Add(new VariableValueAssignment(paramconfig.VariableName.Substring(1, paramconfig.VariableName.Length - 1), new DateValueMetadataSuggestion("", Convert.ToUInt16(paramconfig.VariableValue.FixedDateValue.Value.Year), Convert.ToUInt16(paramconfig.VariableValue.FixedDateValue.Value.Month), Convert.ToUInt16(paramconfig.VariableValue.FixedDateValue.Value.Day), confidenceValue)));
                    }
                    break;
                case MfVariableOrDataType.StaticIntegerValue:
                    if (ValidParamNameAndBaseValue(paramconfig, out validationErrorMsgs))
                    {
                        double confidenceValue = CalculateConfidenceFromEnum(paramconfig.VariableValue.MetadataValueConfidence);
                        variableValuePairs.assignments.Add(new VariableValueAssignment(paramconfig.VariableName.Substring(1, paramconfig.VariableName.Length - 1), new IntValueMetadataSuggestion("", paramconfig.VariableValue.FixedIntegerValue, confidenceValue)));
                    }
                    break;
                case MfVariableOrDataType.StaticRealValue:
                    if (ValidParamNameAndBaseValue(paramconfig, out validationErrorMsgs))
                    {
                        double confidenceValue = CalculateConfidenceFromEnum(paramconfig.VariableValue.MetadataValueConfidence);
                        variableValuePairs.assignments.Add(new VariableValueAssignment(paramconfig.VariableName.Substring(1, paramconfig.VariableName.Length - 1), new DoubleValueMetadataSuggestion("", paramconfig.VariableValue.FixedRealValue, confidenceValue)));
                    }
                    break;
                case MfVariableOrDataType.StaticTextValue:
                    if (ValidParamNameAndBaseValue(paramconfig, out validationErrorMsgs))
                    {
                        double confidenceValue = CalculateConfidenceFromEnum(paramconfig.VariableValue.MetadataValueConfidence);
                        variableValuePairs.assignments.Add(new VariableValueAssignment(paramconfig.VariableName.Substring(1, paramconfig.VariableName.Length - 1), new TextValueMetadataSuggestion("", paramconfig.VariableValue.FixedStringValue, confidenceValue)));
                    }
                    break;
                case MfVariableOrDataType.StaticValueListValues:
                    if (ValidParamNameAndBaseValue(paramconfig, out validationErrorMsgs))
                    {
                        double confidenceValue = CalculateConfidenceFromEnum(paramconfig.VariableValue.MetadataValueConfidence);
                        // Each selected item becomes its own assignment under the same name. For
                        // example, items 3 and 7 of a list give two assignments whose ObjID has
                        // the list ID as Type and 3 or 7 as ID.
                        foreach (var valueListItem in paramconfig.VariableValue.ValueList.ValueListItems)
                        {
                            MFilesAPI.ObjID vrObjId = new MFilesAPI.ObjIDClass();
                            vrObjId.Type = (int)paramconfig.VariableValue.ValueList.ValueList;
                            vrObjId.ID = valueListItem.ID;
                            variableValuePairs.assignments.Add(new VariableValueAssignment(paramconfig.VariableName.Substring(1, paramconfig.VariableName.Length - 1), new VaultReferenceMetadataSuggestion("", vrObjId, confidenceValue)));
                        }
                    }
                    break;
                case MfVariableOrDataType.ValuesOfExistingVariable:
                    if (ValidParamNameAndBaseValue(paramconfig, out validationErrorMsgs))
                    {
                        // Get all values of the referenced variable.
                        // (if the referenced variable is a valuelist type, then there could be multiple values with this same referenced variable name)
                        var referencedVariableName = paramconfig.VariableValue.SettingReferenceValue;
                        // Matches are collected first and appended afterwards, so the assignment
                        // list is not changed while it is being enumerated.
                        var referencingAssignments = new List<VariableValueAssignment>();
                        foreach (VariableValueAssignment assignment in variableValuePairs.assignments)
                        {
                            // The referenced name is written with its "$", which stored names
                            // have dropped.
                            if (("$" + assignment.Name).Equals(referencedVariableName))
                            {
                                // and create new assignments (that references the variable of the matching variable) out of all found values.
                                referencingAssignments.Add(new VariableValueAssignment(paramconfig.VariableName.Substring(1, paramconfig.VariableName.Length - 1), assignment.ValueOrNull));
                            }
                        }

                        // then we add the new assignments
                        foreach (VariableValueAssignment newAssignment in referencingAssignments)
                        {
                            // Copies are appended after all earlier assignments, so a later
                            // parameter can reference this variable in turn.
                            variableValuePairs.assignments.Add(newAssignment);
                        }
                    }
                    break;
                // StaticEmpty adds nothing and skips validation.
                case MfVariableOrDataType.StaticEmpty:
                    break;
                default:
                    break;
            }
        }

        return variableValuePairs;
        
    }

    /// <summary>
    /// A null VariableValue is sent here by the caller before its switch, so both checks matter.
    /// </summary>
    private static bool ValidParamNameAndBaseValue(Parameter parameter, out string errorMsg) 
    {
        // The name is checked first, so a parameter missing both name and value reports the name
        // message.
        if (string.IsNullOrWhiteSpace(parameter.VariableName))
        {
            errorMsg = "Warning. A configuration input parameter in advanced settings is missing a name.";
            return false;
        }
        if (parameter.VariableValue == null)
        {
            errorMsg = "Warning. A configuration input parameter in advanced settings is missing a value.";
            return false;
        }
        errorMsg = "";
        return true;
    }

    /// <summary>
    /// Translate an AssertedConfidence enum to the corresponding value in range [0,1].
    /// FactConfidence: 1, HighConfidence: 0.9, ModerateConfidence -> 0.7, LowConfidence -> 0.5.
    /// </summary>
    /// <param name="confEnum"> An enumation representing varying confidence levels. </param>
    /// <returns> double value between 0 and 1. </returns>
    /// <exception cref="System.ArgumentException"> Invalid confidence enum value for metadataFixedValueConfidence member (variable). </exception>
    internal static double CalculateConfidenceFromEnum(AssertedConfidence confEnum)
    {
        // Values outside the four listed levels reach the discard arm and throw ArgumentException.
        return confEnum switch
        {
            AssertedConfidence.FactConfidence => 1,
            AssertedConfidence.HighConfidence => 0.9,
            AssertedConfidence.ModerateConfidence => 0.7,
            AssertedConfidence.LowConfidence => 0.5,
            _ => throw new ArgumentException("metadataFixedValueConfidence"),
        };
    }

}
