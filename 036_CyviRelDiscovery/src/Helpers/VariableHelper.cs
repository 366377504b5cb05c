/*
 * Turns user-entered configuration parameters into named variable assignments for the boolean
 * expression parser. Each typed parameter becomes one metadata suggestion, or several for value
 * list parameters, with a confidence taken from its asserted level. A parameter can copy the
 * values of a variable defined earlier in the same list, so the order of parameters matters. Names
 * are stored without their first character, and validation messages come back through an out
 * string.
 */
using MF_VAF_Framework_1.Framework.LocConf.PrivilegedMetadataSearchModule;
using MF_VAF_Framework_1.Framework.Regressor.Collections.FuzzyLogic;
using MF_VAF_Framework_1.Framework.Regressor.Tests._2019;
using MfOaBoolExpAST.Test_MFiles_AST_framework;
using CyviRel.BatchProcessor.ObjectAnalyzer.SentiHelpers;
using CyviRel.Discovery.BatchProcessor.Tools;
using CyviRel.Discovery.ObjectAnalyzer;
using CyviRel.Extensibility.Applications.Lib;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using SolviVio.Configuration;
using System;
using System.Collections.Generic;

namespace CyviRel.Discovery.Helpers
{
	class VariableHelper
	{
		public VariableHelper() { }

		/// <summary>
		/// Parses the parameter list input by the user.
		/// Can store multiple values for the 'MF System Property' variable type since this type is is effectively
		/// a list-type variable type (mainly for use of the 'ALL_OBJECT_CLASSES' token.
		/// The other types stores only one MetadataSuggestion (as a normal string variable in other systems)
		/// </summary>
		/// <param name="parameterConfiguration"></param>
		/// <returns></returns>
		internal static MfOaBoolExpParser.VariableValueList ParseParameters(List<Parameter> parameterConfiguration, out string validationErrorMsgs)
		{
			var variableAssignments = new MfOaBoolExpParser.VariableValueList();
			// Each call to ValidParamNameAndBaseValue overwrites this, so the text returned
			// reflects the last parameter that was checked.
			validationErrorMsgs = "";

			double confidence;

			foreach (var parameter in parameterConfiguration)
			{
				// A parameter with no value is only validated, which sets the missing-name or
				// missing-value message, and it adds no assignment.
				if (parameter.VariableValue == null)
				{
					ValidParamNameAndBaseValue(parameter, out validationErrorMsgs);
					continue;
				}
				switch (parameter.VariableValue.Type)
				{
					case MfVariableOrDataType.StaticBooleanValue:
						if (ValidParamNameAndBaseValue(parameter, out validationErrorMsgs))
						{
							confidence = CalculateConfidenceFromEnum(parameter.VariableValue.MetadataValueConfidence);
							// Substring(1, Length - 1) drops the first character, so "$Flag" is
							// stored as "Flag". The ValuesOfExistingVariable case adds "$" back
							// when it compares names. The suggestion carries an empty term.
							variableAssignments.assignments.Add(new MfOaBoolExpParser.VariableValueAssignment(parameter.VariableName.Substring(1, parameter.VariableName.Length - 1), new BooleanValueMetadataSuggestion("", parameter.VariableValue.FixedBoolValue, confidence)));
						}
						break;
					case MfVariableOrDataType.StaticDateValue:
						if (ValidParamNameAndBaseValue(parameter, out validationErrorMsgs))
						{
							confidence = CalculateConfidenceFromEnum(parameter.VariableValue.MetadataValueConfidence);
							// FixedDateValue must hold a value here. Only the year, month and day
							// are kept, and each is cast to ushort.
							variableAssignments.assignments.Add(new MfOaBoolExpParser.VariableValueAssignment(parameter.VariableName.Substring(1, parameter.VariableName.Length - 1), new DateValueMetadataSuggestion("", (ushort)parameter.VariableValue.FixedDateValue.Value.Year, (ushort)parameter.VariableValue.FixedDateValue.Value.Month, (ushort)parameter.VariableValue.FixedDateValue.Value.Day, confidence)));
						}
						break;
					case MfVariableOrDataType.StaticIntegerValue:
						if (ValidParamNameAndBaseValue(parameter, out validationErrorMsgs))
						{
							confidence = CalculateConfidenceFromEnum(parameter.VariableValue.MetadataValueConfidence);
							variableAssignments.assignments.Add(new MfOaBoolExpParser.VariableValueAssignment(parameter.VariableName.Substring(1, parameter.VariableName.Length - 1), new IntValueMetadataSuggestion("", parameter.VariableValue.FixedIntegerValue, confidence)));
						}
						break;
					case MfVariableOrDataType.StaticRealValue:
						if (ValidParamNameAndBaseValue(parameter, out validationErrorMsgs))
						{
							confidence = CalculateConfidenceFromEnum(parameter.VariableValue.MetadataValueConfidence);
							variableAssignments.assignments.Add(new MfOaBoolExpParser.VariableValueAssignment(parameter.VariableName.Substring(1, parameter.VariableName.Length - 1), new DoubleValueMetadataSuggestion("", parameter.VariableValue.FixedRealValue, confidence)));
						}
						break;
					case MfVariableOrDataType.StaticTextValue:
						if (ValidParamNameAndBaseValue(parameter, out validationErrorMsgs))
						{
							confidence = CalculateConfidenceFromEnum(parameter.VariableValue.MetadataValueConfidence);
							variableAssignments.assignments.Add(new MfOaBoolExpParser.VariableValueAssignment(parameter.VariableName.Substring(1, parameter.VariableName.Length - 1), new TextValueMetadataSuggestion("", parameter.VariableValue.FixedStringValue, confidence)));
						}
						break;
					case MfVariableOrDataType.StaticValueListValues:
						if (ValidParamNameAndBaseValue(parameter, out validationErrorMsgs))
						{
							confidence = CalculateConfidenceFromEnum(parameter.VariableValue.MetadataValueConfidence);
							// Each selected item becomes its own assignment under the same name,
							// so a parameter with three items adds three suggestions that share
							// one confidence.
							foreach (MFIdentifier obj in parameter.VariableValue.ValueList.ValueListItems)
							{
								var objId = new MFilesAPI.ObjID();
								// The object type of each reference is the value list's ID, and
								// the item ID comes from the list item.
								objId.Type = (int)parameter.VariableValue.ValueList.ValueList;
								objId.ID = obj.ID;
								variableAssignments.assignments.Add(new MfOaBoolExpParser.VariableValueAssignment(parameter.VariableName.Substring(1, parameter.VariableName.Length - 1), new VaultReferenceMetadataSuggestion("", objId, confidence)));
							}

						}
						break;
					case MfVariableOrDataType.ValuesOfExistingVariable:
						if (ValidParamNameAndBaseValue(parameter, out validationErrorMsgs))
						{
							// The referenced name keeps its "$" prefix, unlike the stored
							// assignment names.
							string existingVariableName = parameter.VariableValue.SettingReferenceValue;
							//This is very inefficient but this type of parameter will probably not referenced by other parameters (e.g. recursion) too many times
							var appendList = new List<MfOaBoolExpParser.VariableValueAssignment>();
							// Only assignments added by earlier parameters can match, so a
							// reference to a later parameter finds nothing. For example, if "$A"
							// was stored as two assignments named "A", a parameter "$B" that
							// refers to "$A" adds two assignments named "B" with the same values.
							foreach (var variableAssignment in variableAssignments.assignments)
							{
								if (("$" + variableAssignment.Name).Equals(existingVariableName))
								{
									appendList.Add(new MfOaBoolExpParser.VariableValueAssignment(parameter.VariableName.Substring(1, parameter.VariableName.Length - 1), variableAssignment.ValueOrNull));
								}
							}

							// Matches are collected first and appended afterwards, because adding
							// to assignments while enumerating it would make the enumerator throw.
							foreach (var toAppendVar in appendList)
							{
								variableAssignments.assignments.Add(toAppendVar);
							}
						}
						break;
					// An explicitly empty value adds no assignment and skips validation.
					case MfVariableOrDataType.StaticEmpty:
						break;
				}
			}
			return variableAssignments;
		}

		/// <summary>
		/// Returns false with a warning when the name is null, empty or whitespace, or when the
		/// value is missing. Otherwise it clears the message and returns true.
		/// </summary>
		private static bool ValidParamNameAndBaseValue(Parameter parameter, out string errorMsg)
		{
			//Variable name must have some name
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
			else
			{
				errorMsg = "";
				return true;
			}
		}

		/// <summary>
		/// Determines the metadata confidence value given to a value extraction regexp or any
		/// fixed value.
		/// </summary>
		/// <param name="confEnum"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentException"></exception>
		internal static double CalculateConfidenceFromEnum(AssertedConfidence confEnum)
		{
			// Maps the four asserted levels to fixed confidences: fact 1.0, high 0.9, moderate 0.7
			// and low 0.5. Any other value throws ArgumentException, which propagates out of
			// ParseParameters.
			switch (confEnum)
			{
				case AssertedConfidence.FactConfidence:
					return 1.0;

				case AssertedConfidence.HighConfidence:
					return 0.9;

				case AssertedConfidence.ModerateConfidence:
					return 0.7;

				case AssertedConfidence.LowConfidence:
					return 0.5;

				default:
					throw new ArgumentException("metadataFixedValueConfidence");
			}

		}
	}
}
