/*
 * Compiles the analysis configuration into the executable instruction tree. A parametrized item
 * becomes a Procedure whose parameters are initialized first, and each enabled analysis item
 * becomes a nested Procedure of variable initializations followed by its actions and conditional
 * items. Every parameter and variable is also registered in the shared
 * StaticEnvironment.VariableDeclarations map. That map is how later values refer to earlier ones,
 * and it is why names must be unique across the whole compile, not just within one item.
 * Configuration errors such as unknown types, unresolved vault identifiers, missing or duplicate
 * names and unknown variable references throw ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.BatchProcessor;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Discovery.Configuration.ObjectAnalyzer;
using CyviRel.Discovery.Configuration.ObjectAnalyzer.VSPrototype;
using CyviRel.Discovery.Configuration.ObjectAnalyzer.VSPrototype.JsonAdaptor;
using CyviRel.Discovery.Configuration.ObjectAnalyzer.VSPrototype.MetadataExtractor;
using CyviRel.Discovery.Configuration.ObjectAnalyzer.VSPrototype.PropertyValues;
using CyviRel.Discovery.Configuration.ObjectAnalyzer.VSPrototype.ValueExtractors;
using CyviRel.Discovery.Helpers;
using CyviRel.Extensibility.Enums;
using CyviRel.Extensibility.Enums.MFilesAPI.COM;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.IntelligenceServices.Suggestions;
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;
using MFilesAPI;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    using MetadataExtractorAlias = System.String;

    public static class InstructionCompiler
    {
        /// <summary>
        /// Parameters are registered before the analysis item is compiled, so variables and values
        /// inside the item can refer to parameters by name. The result is a Procedure with the
        /// parameters as declarations and the compiled item as its single body instruction.
        /// </summary>
        public static Procedure BuildFromParametrizedAnalysisItem(StaticEnvironment staticEnvironment, ParametrizedAnalysisItem parametrizedAnalysisItem, Action<string, ObjID> logMessageHandle = null)
        {
            var variableInitializations = new List<VariableInitialization>();
            foreach (var parameter in parametrizedAnalysisItem.Parameters)
            {
                variableInitializations.Add(BuildParameterInitialization(staticEnvironment, parameter));
            }

            var instruction = BuildFromAnalysisItem(staticEnvironment, parametrizedAnalysisItem.AnalysisItem, logMessageHandle);

            return new Procedure(
                declarations: variableInitializations.AsReadOnly(),
                body: new List<Instruction> { instruction }.AsReadOnly());
        }
        
        /// <summary>
        /// Returns a Procedure for an enabled item with at least one action or conditional item,
        /// and an EmptyResultInstruction otherwise, so this method never returns null.
        /// </summary>
        private static Instruction BuildFromAnalysisItem(StaticEnvironment staticEnvironment, AnalysisItem analysisItem, Action<string, ObjID> logMessageHandle = null)
        {
            if (analysisItem.Enabled)
            {
                // Variables are compiled in configuration order before any action, so a variable
                // can refer to one declared above it but not below. These declarations stay
                // registered in staticEnvironment even if the item ends up with an empty body and
                // is replaced by EmptyResultInstruction.
                var variableInitializations = new List<VariableInitialization>();
                foreach (var variable in analysisItem.Variables)
                {
                    variableInitializations.Add(BuildVariableInitialization(staticEnvironment, variable, logMessageHandle));
                }

                // Body order is fixed: all actions first, then all conditional items, whatever
                // their order in the configuration.
                var body = new List<Instruction>();
                foreach (var action in analysisItem.Actions)
                {
                    body.Add(BuildFromAction(staticEnvironment, action));
                }

                foreach (var ifItem in analysisItem.OnSuchItems)
                {
                    body.Add(BuildFromIfItem(staticEnvironment, ifItem));
                }

                if (body.Count() > 0)
                {
                    return new Procedure(declarations: variableInitializations.AsReadOnly(), body: body.AsReadOnly());
                }
            }

            // Reached both for disabled items and for enabled items whose body is empty; a
            // disabled item's variables are never compiled or registered.
            return new EmptyResultInstruction();
        }

        private static Instruction BuildFromAction(StaticEnvironment staticEnvironment, VSObjectAnalyzerApplication.OATypes.Action action)
        {
            switch (action.Type)
            {
                case ActionItemType.SuggestMetadata:
                    // The term is trimmed here, and a null term stays null.
                    return BuildSuggestMetadataAction(staticEnvironment, action.MetadataTerm?.Trim(), action.MetadataValue);
                case ActionItemType.EchoDesignerInformation:
                    return BuildLogInstruction(action.Description);
                case ActionItemType.None:
                    return new EmptyResultInstruction();
                default:
                    // An unrecognized action type fails the whole compile instead of being
                    // skipped.
                    throw new ArgumentException("action.Type");
            }
        }

        /// <summary>
        /// Both branches go through BuildFromAnalysisItem, so a disabled or empty branch becomes
        /// EmptyResultInstruction and the ConditionStatement gets a non-null else part. The then
        /// branch is compiled first, and names declared in the two branches share one map, so they
        /// must differ.
        /// </summary>
        private static Instruction BuildFromIfItem(StaticEnvironment staticEnvironment, OnSuchItems ifItem)
        {
            var thenInstruction = BuildFromAnalysisItem(staticEnvironment, ifItem.ThenItem);
            var elseInstruction = BuildFromAnalysisItem(staticEnvironment, ifItem.ElseItem);

            // The ConditionStatement constructor parses the expression, so parsing happens during
            // compilation.
            return new ConditionStatement(ifItem.BooleanExpression, thenInstruction, elseInstruction);
        }

        private static Instruction BuildSuggestMetadataAction(StaticEnvironment staticEnvironment, string metadataTermOverride, VariableValue metadataValue)
        {
            // The same trimmed term serves as the suggestion's term override and as the default
            // term for constant values built from metadataValue.
            var rvalue = BuildRValueFromVariableValue(staticEnvironment, metadataTermOverride, metadataValue);
            return new SuggestMetadataAction(metadataTermOverride, rvalue);
        }

        private static Instruction BuildLogInstruction(string logMessage)
        {
            return new LogWrite(logMessage);
        }

        /// <summary>
        /// Returns null, meaning no fixed confidence, only for UseRequestedVariableConfidence;
        /// every other setting goes through VariableHelper.
        /// </summary>
        private  static double? ConvertConfidence(AssertedConfidence metadataFixedValueConfidence)
        {
            if (metadataFixedValueConfidence == AssertedConfidence.UseRequestedVariableConfidence)
            {
                return null;
            }

            return VariableHelper.CalculateConfidenceFromEnum(metadataFixedValueConfidence);
        }

        /// <summary>
        /// Turns a fixed configuration value into an RValue. Static scalar types become constants
        /// that carry the default term and the converted confidence. Value-list selections become
        /// vault references, and ValuesOfExistingVariable links to an already declared variable.
        /// Any other type throws.
        /// </summary>
        private static RValue BuildRValueFromVariableValue(StaticEnvironment staticEnvironment, string defaultMetadataTerm, VariableValue metadataFixedValue)
        {
            switch (metadataFixedValue.Type)
            {
                case MfVariableOrDataType.StaticEmpty:
                {
                    return new EmptyRValue();
                }

                case MfVariableOrDataType.StaticBooleanValue:
                {
                    return ConstantRValue.ConstructBooleanValue(
                        ConvertConfidence(metadataFixedValue.MetadataValueConfidence),
                        defaultMetadataTerm,
                        metadataFixedValue.FixedBoolValue);
                }

                case MfVariableOrDataType.StaticDateValue:
                {
                    return ConstantRValue.ConstructDateValue(
                        ConvertConfidence(metadataFixedValue.MetadataValueConfidence),
                        defaultMetadataTerm,
                        metadataFixedValue.FixedDateValue);
                }

                case MfVariableOrDataType.StaticIntegerValue:
                {
                    return ConstantRValue.ConstructIntegerValue(
                        ConvertConfidence(metadataFixedValue.MetadataValueConfidence),
                        defaultMetadataTerm,
                        metadataFixedValue.FixedIntegerValue);
                }

                case MfVariableOrDataType.StaticRealValue:
                {
                    return ConstantRValue.ConstructRealValue(
                        ConvertConfidence(metadataFixedValue.MetadataValueConfidence),
                        defaultMetadataTerm,
                        metadataFixedValue.FixedRealValue);
                }

                case MfVariableOrDataType.StaticTextValue:
                {
                    return ConstantRValue.ConstructTextValue(
                        ConvertConfidence(metadataFixedValue.MetadataValueConfidence),
                        defaultMetadataTerm,
                        metadataFixedValue.FixedStringValue);
                }

                // Value-list constants pass the raw AssertedConfidence on; the conversion happens
                // inside BuildRValueFromValueListItemReference.
                case MfVariableOrDataType.StaticValueListValues:
                {
                    return BuildRValueFromValueListItemReference(
                        metadataFixedValue.MetadataValueConfidence,
                        defaultMetadataTerm,
                        metadataFixedValue.ValueList);
                }

                // Resolved at compile time against the names declared so far, so the order of the
                // configuration matters.
                case MfVariableOrDataType.ValuesOfExistingVariable:
                {
                    return BuildRValueReferenceToVariable(staticEnvironment, metadataFixedValue.SettingReferenceValue);
                }

                default:
                {
                    throw new ArgumentException("metadataFixedValue.type");
                }
            }
        }
        
        private static RValue BuildRValueReferenceToVariable(StaticEnvironment staticEnvironment, string referredVariable)
        {
            RValue escapedRValue;
            // The name is looked up exactly as given, without the trimming applied at declaration,
            // and an undeclared or later-declared name throws.
            if (!staticEnvironment.VariableDeclarations.TryGetValue(referredVariable, out escapedRValue))
            {
                throw new ArgumentException($"Variable '{referredVariable}' not found.");
            }
            // The reference keeps both the name and the declared RValue object, so it shares that
            // object with the declaration.
            return new VariableReference(referredVariable, escapedRValue);
        }

        /// <summary>
        /// All-or-nothing: the list and every selected item must be resolved or the compile fails.
        /// An empty selection yields a constant with no references.
        /// </summary>
        private static RValue BuildRValueFromValueListItemReference(AssertedConfidence confidence, string metadataTerm, ValueListSelection valueListItemReference)
        {
            if (!valueListItemReference.ValueList.IsResolved)
            {
                throw new ArgumentException($"Unresolved value list '{valueListItemReference.ValueList}'");
            }

            List<ObjID> items = new List<ObjID>();
            foreach (var valueListItem in valueListItemReference.ValueListItems)
            {
                if(valueListItem.IsResolved)
                {
                    var objectReference = new ObjIDClass();
                    // Each reference uses the int conversion of ValueList as its type and the
                    // item's ID; for example, list 101 with item 7 gives an ObjID with type 101
                    // and ID 7.
                    objectReference.SetIDs((int)valueListItemReference.ValueList, valueListItem.ID);
                    items.Add(objectReference);
                }
                else
                {
                    throw new ArgumentException($"Unresolved value list item '{valueListItem}'");
                }
            }


            return ConstantRValue.ConstructVaultReferenceValue(
                ConvertConfidence(confidence),
                metadataTerm,
                items);
        }


        /// <summary>
        /// Produces a PropertyValueRValue for the resolved property ID; an unresolved identifier
        /// fails the compile.
        /// </summary>
        private static RValue BuildRValueFromPropertyValue(VAF.Configuration.MFIdentifier propertyDef)
        {
            if (!propertyDef.Resolved)
            {
                throw new ArgumentException($"Unresolved property definition '{propertyDef}'");
            }

            return new PropertyValueRValue(propertyDef.ID);
        }

        /// <summary>
        /// Only wraps the call settings and makes no connection here; the connection happens later,
        /// through Connect or lazily in GetValueRef.
        /// </summary>
        private static RValue BuildRValueFromMetadataExtractorReference(
            StaticEnvironment staticEnvironment, 
            MetadataExtractorAlias metadataExtractorComponentAlias,
            List<RequestTermSetting> requestTermSettings,
            uint timeoutInMs,
            object configuration,
            Action<string, ObjID> logMessageHandle = null)
        {
            return new MetadataExtractorCallRValue(
                metadataExtractorComponentAlias,
                requestTermSettings,
                timeoutInMs,
                configuration,
                logMessageHandle);
        }

        /// <summary>
        /// Builds a locally defined extraction rule. The rule type selects which composite property
        /// IDs are scanned and whether file content is included; AnalyzeAll is the union of the
        /// other three. The optional fixed value becomes the normalization used when nothing
        /// matches, and the plain data type fixes the suggestion type.
        /// </summary>
        private static RValue BuildRValueFromCustomRule(StaticEnvironment staticEnvironment, string defaultMetadataTerm, CustomRuleValue customRule)
        {
            var requests = new List<int>();
            var requestContent = false;

            switch (customRule.Type)
            {
                case CustomRuleType.AnalyzeObjectTitle:
                    requests.Add(0);
                    break;
                case CustomRuleType.AnalyzeObjectFilepathIfAvailable:
                    requests.Add(75);
                    requests.Add(103);
                    break;
                case CustomRuleType.AnalyzeObjectFileContent:
                    requestContent = true;
                    break;
                case CustomRuleType.AnalyzeAll:
                    requests.Add(0);
                    requests.Add(75);
                    requests.Add(103);

                    requestContent = true;
                    break;
                default:
                    throw new ArgumentException("Unknown 'customRule.type'.");
            }

            RValue normalizationIfNoMatch = null;
            // A StaticEmpty fixed value leaves the normalization null instead of producing an
            // EmptyRValue.
            if (customRule.FixedValue.Type != MfVariableOrDataType.StaticEmpty)
            {
                normalizationIfNoMatch = BuildRValueFromVariableValue(staticEnvironment, defaultMetadataTerm, customRule.FixedValue);
            }

            // Only the five plain data types are accepted; any other value throws.
            ValueExtractionRValue.MetadataSuggestionType datatype;
            switch (customRule.MfDatatype)
            {
                case MfPlainDataType.Boolean:
                    datatype = ValueExtractionRValue.MetadataSuggestionType.Boolean;
                    break;
                case MfPlainDataType.Date:
                    datatype = ValueExtractionRValue.MetadataSuggestionType.Date;
                    break;
                case MfPlainDataType.Integer:
                    datatype = ValueExtractionRValue.MetadataSuggestionType.Integer;
                    break;
                case MfPlainDataType.Real:
                    datatype = ValueExtractionRValue.MetadataSuggestionType.Real;
                    break;
                case MfPlainDataType.Text:
                    datatype = ValueExtractionRValue.MetadataSuggestionType.Text;
                    break;
                default:
                    throw new ArgumentException("Unexpected 'customRule.MfDatatype'.");
            }

            // The regular expressions, normalization arguments and regex timeout pass straight
            // from the rule with no checks here.
            return new ValueExtractionRValue(
                escapedCompositePropertyIDs: requests.ToArray(),
                escapedContent: requestContent,
                escapedRegularExpressions: customRule.CustomRule,
                escapedNormalizationIfNoMatch: normalizationIfNoMatch,
                escapedNormalizationArgs: customRule.NormalizationArgs,
                escapedDatatypeOverride: datatype,
                escapedVariableName: defaultMetadataTerm,
                regexTimeout: customRule.RegexTimeout);
        }

        /// <summary>
        /// The filter is converted against the application context's permanent vault once, at
        /// compile time, not on each execution.
        /// </summary>
        private static RValue BuildRValueFromPropertyFilter(StaticEnvironment staticEnvironment, SearchConditionsJA objectFilter)
        {
            return new ObjectFilterRValue(objectFilter.ToApiObject(staticEnvironment.ApplicationContext.PermanentVault));
        }

        /// <summary>
        /// Registers a name in the shared declaration map. Names are trimmed first, so " a" and "a"
        /// collide. An empty or whitespace-only name throws, and so does a name already used
        /// anywhere in this compile.
        /// </summary>
        private static void BuildVariableDeclaration(StaticEnvironment staticEnvironment, VariableDeclaration variable, RValue rvalue)
        {
            var variableName = variable.VariableName?.Trim();
            if (string.IsNullOrEmpty(variableName))
            {
                throw new ArgumentException("Missing variable name.");
            }

            if (staticEnvironment.VariableDeclarations.ContainsKey(variableName))
            {
                throw new ArgumentException($"Variable '{variableName}' is declared more than once.");
            }
            // This is compile-time registration only; the runtime value comes from the
            // VariableInitialization that the caller builds with the same RValue.
            staticEnvironment.VariableDeclarations.Add(variableName, rvalue);
        }

        /// <summary>
        /// Invocation parameter is initialized the same way as a variable.
        /// </summary>
        private static VariableInitialization BuildParameterInitialization(StaticEnvironment staticEnvironment, Parameter parameter)
        {
            var variableName = parameter.VariableName?.Trim();
            if (string.IsNullOrEmpty(variableName))
            {
                throw new ArgumentException("Missing parameter name.");    
            }

            // The value is built before the name is registered, so a parameter can refer to
            // parameters listed before it but not to itself.
            var variableValue = BuildRValueFromVariableValue(staticEnvironment, variableName, parameter.VariableValue);
            BuildVariableDeclaration(staticEnvironment, parameter, variableValue);

            return new VariableInitialization(variableName, variableValue);
        }

        /// <summary>
        /// Chooses the RValue kind from the variable type and then registers the name. As with
        /// parameters, the value is built before registration, so a self-reference fails as not
        /// found.
        /// </summary>
        private static VariableInitialization BuildVariableInitialization(StaticEnvironment staticEnvironment, Variable variable, Action<string, ObjID> logMessageHandle = null)
        {
            var variableName = variable.VariableName?.Trim();

            if (string.IsNullOrEmpty(variableName))
            {
                throw new ArgumentException("Missing parameter name.");
            }

            RValue variableValue = null;

            switch (variable.Type)
            {
                // An Empty variable is still declared, with an EmptyRValue, so references to it
                // resolve.
                case VariableItemType.Empty:
                    variableValue = new EmptyRValue();
                    break;
                case VariableItemType.StaticValue:
                    variableValue = BuildRValueFromVariableValue(staticEnvironment, variableName, variable.VariableValue);
                    break;
                case VariableItemType.ObjectPropertyValue:
                    variableValue = BuildRValueFromPropertyValue(variable.PropertyValue);
                    break;
                // The log callback is passed on so that the extractor's connection retries can be
                // reported.
                case VariableItemType.RequestedValuesFromOtherService:
                    variableValue = BuildRValueFromMetadataExtractorReference(
                        staticEnvironment,
                        variable.MetadataExtractorComponentAlias,
                        variable.ProviderInvokeConfigurationItems,
                        variable.TimeoutValue,
                        variable.ProviderConfiguration,
                        logMessageHandle);
                    break;
                case VariableItemType.CustomInformationExtractionRulesSpecifiedLocally:
                    variableValue = BuildRValueFromCustomRule(staticEnvironment, variableName, variable.CustomRuleValue);
                    break;
                case VariableItemType.PropertyFilter:
                    variableValue = BuildRValueFromPropertyFilter(staticEnvironment, variable.PropertyFilter);
                    break;
                default:
                    throw new ArgumentException("variable.type");
            }

            BuildVariableDeclaration(staticEnvironment, variable, variableValue);

            // The name is trimmed again, so the runtime name matches the key registered in
            // staticEnvironment.
            return new VariableInitialization(variable.VariableName.Trim(), variableValue);
        }
    }
}
