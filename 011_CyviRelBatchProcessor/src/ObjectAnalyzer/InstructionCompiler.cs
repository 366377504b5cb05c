using System;
using MFilesAPI;
using System.Collections.Generic;
using System.Linq;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.BatchProcessor.ObjectAnalyzer.Instructions;
using CyviRel.BatchProcessor.ObjectAnalyzer.RValues;
using CyviRel.AIVaultAppFramework.Helpers;
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;
using SolviVio.Configuration.Logging;
using Action = CyviRel.BatchProcessor.ObjectAnalyzer.Configuration.Action;

namespace CyviRel.BatchProcessor.ObjectAnalyzer
{
    /// <summary>
    /// Instruction compiler.
    /// </summary>
    public class InstructionCompiler
    {
        /// <summary>
        /// The M-Files vault object.
        /// </summary>
        public Vault Vault { get; }

        /// <summary>
        /// Initialization of the compiler.
        /// </summary>
        /// <param name="vault"></param>
        public InstructionCompiler(Vault vault)
        {
            // Initialize.
            Vault = vault;
        }
        
        /// <summary>
        /// Build instruction from the parametrized analysis item.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="parametrizedAnalysisItem"></param>
        /// <param name="batchActions"></param>
        /// <returns>Procedure that has to be performed to complete the requested analysis item.</returns>
        public Procedure BuildFromParametrizedAnalysisItem(StaticEnvironment staticEnvironment, ParametrizedAnalysisItem  parametrizedAnalysisItem, List<BatchAction> batchActions)
        {
            // Convert them to variable initializations.
            var variableInitializations = new List<VariableInitialization>();
            
            // Loop on parameter assignments and generate initializations.
            foreach (var parameter in parametrizedAnalysisItem.Parameters)
            {
                // Build parameter instruction.
                variableInitializations.Add(BuildParameterInitialization(staticEnvironment, parameter));
            }
            
            // Convert analysis item to instruction.
            var analysisItemInstruction = BuildFromAnalysisItem(staticEnvironment, parametrizedAnalysisItem.AnalysisItem);
            
            // Return procedure.
            return new Procedure(variableInitializations.AsReadOnly(), new List<Instruction>(){analysisItemInstruction}.AsReadOnly(), batchActions);
        }

        /// <summary>
        /// Recursively build instructions to a method that analyzes the requested things.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="analysisItem"></param>
        /// <returns></returns>
        private Instruction BuildFromAnalysisItem(StaticEnvironment staticEnvironment, AnalysisItem analysisItem)
        {
            // Skip processing if not enabled.
            if( analysisItem.Enabled )
            {
                // Build variable initializations.
                var variableInitializations = new List<VariableInitialization>();
                
                // Loop on local variable assignments and generate declarations and initializations.
                foreach (var variable in analysisItem.Variables)
                {
                    // Build variable initialization.
                    variableInitializations.Add(BuildVariableInitialization(staticEnvironment, variable));
                }
                
                // Build instruction list.
                var instructions = new List<Instruction>();
                
                // Loop on performed actions.
                foreach (var actionSpecification in analysisItem.Actions)
                {
                    // Build action instruction.
                    instructions.Add(BuildFromAction(staticEnvironment, actionSpecification));
                }

                // Loop on on-such-items and convert them.
                foreach (var ifItem in analysisItem.OnSuchItems)
                {
                    // Build if item instruction.
                    instructions.Add(BuildFromIfItem(staticEnvironment, ifItem));
                }
                
                // Return procedure if at least some instructions are found.
                if( instructions.Count() > 0 )
                    return new Procedure(variableInitializations.AsReadOnly(), instructions.AsReadOnly(), null);
            }
            
            // Return 'do nothing instruction'.
            return new EmptyResultInstruction();
        }
        
        /// <summary>
        /// Build the instruction for the single action.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        private Instruction BuildFromAction(StaticEnvironment staticEnvironment, Action action)
        {
            // Switch on type.
            switch (action.Type)
            {
                // The term is trimmed before use, so surrounding spaces in configuration do not
                // change which metadata term is suggested; a null term stays null.
                case ActionItemType.SuggestMetadata:
                    return BuildSuggestMetadataAction(staticEnvironment, action.MetadataTerm?.Trim(), action.MetadataValue);
                case ActionItemType.EchoDesignerInformation:
                    return BuildLogInstruction(action.Description);
                case ActionItemType.None:
                    return new EmptyResultInstruction();
                // Any action type not listed here stops compilation of the whole procedure rather
                // than being skipped.
                default:
                    throw new ArgumentException("action.Type");
            }
        }

        /// <summary>
        /// Build the instruction for a conditional code item.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="ifItem"></param>
        /// <returns></returns>
        private Instruction BuildFromIfItem(StaticEnvironment staticEnvironment, OnSuchItems ifItem)
        {
            // Build instructions for output cases.
            var onSuchtemInstruction = BuildFromAnalysisItem(staticEnvironment, ifItem.ThenItem);
            // Both branches are compiled up front, so variables declared in either branch enter
            // the same static declaration table and must have names unique across the whole item
            // tree.
            var otherwiseItemInstruction = BuildFromAnalysisItem(staticEnvironment, ifItem.ElseItem);
            
            // Return instruction.
            return new ConditionStatement(ifItem.BooleanExpression, onSuchtemInstruction, otherwiseItemInstruction, null);
        }

        /// <summary>
        /// Build 'suggest metadata' instruction.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="metadataTermOverride"></param>
        /// <param name="metadataValue"></param>
        /// <returns></returns>
        private Instruction BuildSuggestMetadataAction(StaticEnvironment staticEnvironment, string metadataTermOverride, VariableValue metadataValue)
        {
            // Build the right-hand value.
            var rvalue = BuildRValueFromVariableValue(staticEnvironment, metadataTermOverride, metadataValue);
            
            // Build instruction.
            return new SuggestMetadataAction(metadataTermOverride, rvalue);
        }

        /// <summary>
        /// Write a log entry to log specified by the configuration.
        /// </summary>
        /// <param name="logMessage"></param>
        /// <returns></returns>
        private Instruction BuildLogInstruction(string logMessage)
        {
            return new LogWrite(logMessage);
        }

        /// <summary>
        /// Convert confidence parameter.
        /// </summary>
        /// <param name="metadataFixedValueConfidence"></param>
        /// <returns></returns>
        private double? ConvertConfidence(AssertedConfidence metadataFixedValueConfidence)
        {
            // Verify.
            if (metadataFixedValueConfidence == AssertedConfidence.UseRequestedVariableConfidence)
                return null;
            
            // Convert.
            return VariableHelper.CalculateConfidenceFromEnum(metadataFixedValueConfidence);
        }
        
        /// <summary>
        /// Build r-value from <see cref="VariableValue"/>.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="defaultMetadataTerm"></param>
        /// <param name="metadataFixedValue"></param>
        /// <returns></returns>
        private RValue BuildRValueFromVariableValue(StaticEnvironment staticEnvironment, string defaultMetadataTerm, VariableValue metadataFixedValue)
        {
            // Switch on type.
            switch (metadataFixedValue.Type)
            {
                // An empty value is not given the default term or a confidence, unlike the
                // constant cases below.
                case MfVariableOrDataType.StaticEmpty:
                    return new EmptyRValue();
                
                case MfVariableOrDataType.StaticBooleanValue:
                    // Each constant carries the term it will be suggested under; when the action
                    // gives no term, the caller's default term is what gets used.
                    return ConstantRValue.ConstructBooleanValue(ConvertConfidence(metadataFixedValue.MetadataValueConfidence), defaultMetadataTerm, metadataFixedValue.FixedBoolValue);
                
                case MfVariableOrDataType.StaticDateValue:
                    return ConstantRValue.ConstructDateValue(ConvertConfidence(metadataFixedValue.MetadataValueConfidence), defaultMetadataTerm, metadataFixedValue.FixedDateValue);
                
                case MfVariableOrDataType.StaticIntegerValue:
                    return ConstantRValue.ConstructIntegerValue(ConvertConfidence(metadataFixedValue.MetadataValueConfidence), defaultMetadataTerm, metadataFixedValue.FixedIntegerValue);
                
                case MfVariableOrDataType.StaticRealValue:
                    return ConstantRValue.ConstructRealValue(ConvertConfidence(metadataFixedValue.MetadataValueConfidence), defaultMetadataTerm, metadataFixedValue.FixedRealValue);
                
                case MfVariableOrDataType.StaticTextValue:
                    return ConstantRValue.ConstructTextValue(ConvertConfidence(metadataFixedValue.MetadataValueConfidence), defaultMetadataTerm, metadataFixedValue.FixedStringValue);
                
                case MfVariableOrDataType.StaticValueListValues:
                    // The raw confidence enum is passed here because the value list builder
                    // converts it itself.
                    return BuildRValueFromValueListItemReference(metadataFixedValue.MetadataValueConfidence, defaultMetadataTerm, metadataFixedValue.ValueList);
                
                case MfVariableOrDataType.ValuesOfExistingVariable:
                    // A reference resolves only to variables already declared, so a variable must
                    // appear earlier in the configuration than any variable or action that refers
                    // to it.
                    return BuildRValueReferenceToVariable(staticEnvironment, metadataFixedValue.SettingReferenceValue);
                
                default:
                    // Unknown value types fail compilation instead of producing an empty value.
                    throw new ArgumentException("metadataFixedValue.type");
            }
        }

        /// <summary>
        /// Build r-value reference to another variable.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="referredVariable"></param>
        /// <returns></returns>
        private RValue BuildRValueReferenceToVariable(StaticEnvironment staticEnvironment, string referredVariable)
        {
            // Find reffered variable.
            if (!staticEnvironment.VariableDeclarations.TryGetValue(referredVariable, out RValue referedRValue))
            {
                // Referring to a variable declared later, or inside a branch not yet compiled,
                // also ends up here.
                throw new ArgumentException($"Variable '{referredVariable}' not found.");
            }
            
            // Return a reference to the variable.
            return new VariableReference(referredVariable, referedRValue);
        }

        /// <summary>
        /// Build reference to some values in a value list.
        /// </summary>
        /// <param name="confidence"></param>
        /// <param name="metadataTerm"></param>
        /// <param name="valueListItemReference"></param>
        /// <returns></returns>
        private RValue BuildRValueFromValueListItemReference(AssertedConfidence confidence, string metadataTerm, ValueListSelection valueListItemReference)
        {
            // Resolve value list identifier.
            var valueListId = MFIdentifierHelper.ResolveValueListId(valueListItemReference.ValueList, Vault, null);
            
            // Resolve value list items.
            var resolvedItems = new List<ObjID>();
            // An empty item list yields a reference value holding no items rather than an error.
            foreach (var valueListItem in valueListItemReference.ValueListItems)
            {
                // Resolve item.
                MFIdentifierHelper.ResolveValueListItem(valueListId, valueListItem, Vault, null);

                // Create ObjID.
                ObjID itemObjId = new ObjIDClass();
                // The ID set is the configured item ID; the resolve call above serves only as a
                // check against the vault, and its result is not used.
                itemObjId.SetIDs(valueListId, valueListItem.ID);
                
                // Add to the list.
                resolvedItems.Add(itemObjId);
            }
            
            // Return object ID.
            return ConstantRValue.ConstructVaultReferenceValue(ConvertConfidence(confidence), metadataTerm, resolvedItems);
        }

        /// <summary>
        /// Build reference to the object's property.
        /// </summary>
        /// <param name="propertyDef"></param>
        /// <returns></returns>
        private RValue BuildRValueFromPropertyValue(MFIdentifier propertyDef)
        {
            // The property definition is resolved against the vault at compile time, so a missing
            // definition fails compilation, not execution.
            return new PropertyValueRValue(MFIdentifierHelper.ResolvePropertyDefId(propertyDef, Vault, null));
        }

        /// <summary>
        /// Build a call to another metadata-extractor service.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="metadataExtractorComponentAlias"></param>
        /// <param name="requestTermSettings"></param>
        /// <param name="timeoutInMs"></param>
        /// <param name="configuration"></param>
        /// <returns></returns>
        private RValue BuildRValueFromMetadataExtractorReference(StaticEnvironment staticEnvironment, string metadataExtractorComponentAlias, List<RequestTermSetting> requestTermSettings, uint timeoutInMs, object configuration)
        {
            // The static environment is not used; the alias, request terms, timeout and provider
            // configuration are stored as given, and any check on them happens when the call runs.
            return new MetadataExtractorCallRValue(
                metadataExtractorComponentAlias,
                requestTermSettings,
                timeoutInMs,
                configuration
                );
        }

        /// <summary>
        /// Build a reference to a custom provider.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="defaultMetadataTerm"></param>
        /// <param name="customRule"></param>
        /// <param name="parentLoggingContext"></param>
        /// <returns></returns>
        private RValue BuildRValueFromCustomRule(StaticEnvironment staticEnvironment, string defaultMetadataTerm, CustomRuleValue customRule, ILoggingContext parentLoggingContext = null)
        {
            // These numbers are handed on unchanged as name extraction source identifiers; their
            // meaning is defined by the value extraction code, not here.
            var getNameDocId = 0; 
            var getFilepath = 75; 
            var getFilepathIfNoName = 103;
            var nameExtractionSources = new List<int>();
            bool performFileDataExtraction = false;
            
            // Build extraction source.
            switch (customRule.Type)
            {
                case CustomRuleType.AnalyzeObjectTitle:
                    nameExtractionSources.Add(getNameDocId);
                    break;
                // The file-path option always adds both path sources, in this order.
                case CustomRuleType.AnalyzeObjectFilepathIfAvailable:
                    nameExtractionSources.Add(getFilepath);
                    nameExtractionSources.Add(getFilepathIfNoName);
                    break;
                case CustomRuleType.AnalyzeObjectFileContent:
                    performFileDataExtraction = true;
                    break;
                // Analyzing everything combines all three name sources with file content
                // extraction.
                case CustomRuleType.AnalyzeAll:
                    nameExtractionSources.Add(getNameDocId);
                    nameExtractionSources.Add(getFilepath);
                    nameExtractionSources.Add(getFilepathIfNoName);
                    performFileDataExtraction = true;
                    break;
                default:
                    throw new ArgumentException("Unknown 'customRule.type'.");
            }

            // Build a fixed request value if specified in the configuration.
            RValue typeFixedRValue = null;
            // A fixed value is optional; when its type is empty no constant is built and null is
            // passed on.
            if (customRule.FixedValue.Type != MfVariableOrDataType.StaticEmpty)
            {
                typeFixedRValue = BuildRValueFromVariableValue(staticEnvironment, defaultMetadataTerm, customRule.FixedValue);
            }
            
            // Map metadata suggestion type.
            ValueExtractionRValue.MetadataSuggestionType mfType;
            // Only plain scalar types can be extracted by a custom rule; value list and other
            // types fail compilation here.
            switch (customRule.MfDatatype)
            {
                case MfPlainDataType.Boolean:
                    mfType = ValueExtractionRValue.MetadataSuggestionType.Boolean;
                    break;
                case MfPlainDataType.Date:
                    mfType = ValueExtractionRValue.MetadataSuggestionType.Date;
                    break;
                case MfPlainDataType.Integer:
                    mfType = ValueExtractionRValue.MetadataSuggestionType.Integer;
                    break;
                case MfPlainDataType.Real:
                    mfType = ValueExtractionRValue.MetadataSuggestionType.Real;
                    break;
                case MfPlainDataType.Text:
                    mfType = ValueExtractionRValue.MetadataSuggestionType.Text;
                    break;
                default:
                    throw new ArgumentException("Unexpected 'customRule.MfDatatype'.");
            }

            // Create the r-value and return it.
            return new ValueExtractionRValue(nameExtractionSources.ToArray(), performFileDataExtraction, customRule.CustomRule, typeFixedRValue, customRule.NormalizationArgs, mfType,
                defaultMetadataTerm, customRule.RegexTimeout);
        }

        /// <summary>
        /// Build an r-value that holds the object filter given as search conditions.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="objectFilter"></param>
        /// <returns></returns>
        private RValue BuildRValueFromPropertyFilter(StaticEnvironment staticEnvironment, SearchConditionsJA objectFilter)
        {
            // The filter is turned into API search conditions once, at compile time, using the
            // permanent vault of the application context.
            return new ObjectFilterRValue(objectFilter.ToApiObject(staticEnvironment.ApplicationContext.PermanentVault));
        }
        
        /// <summary>
        /// Register the variable declaration in the static environment.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="variable"></param>
        /// <param name="rvalue"></param>
        private void BuildVariableDeclaration(StaticEnvironment staticEnvironment, VariableDeclaration variable, RValue rvalue)
        {
            // Check variable name.
            string variableName = variable.VariableName?.Trim();
            // Names are compared after trimming, so "a" and " a " count as the same variable.
            if (string.IsNullOrEmpty(variableName))
            {
                throw new ArgumentException("Missing variable name.");
            }

            // There should not be double variable declarations.
            if (staticEnvironment.VariableDeclarations.ContainsKey(variableName))
            {
                // Parameters and variables share one name table, so a local variable cannot reuse
                // a parameter's name, even in a different branch.
                throw new ArgumentException($"Variable '{variableName}' is declared more than once.");
            }
            
            // Add variable.
            staticEnvironment.VariableDeclarations.Add(variableName, rvalue);
        }
        
        /// <summary>
        /// Build the parameter initialization instruction.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        private VariableInitialization BuildParameterInitialization(StaticEnvironment staticEnvironment, Parameter parameter)
        {
            // Check variable name.
            string variableName = parameter.VariableName?.Trim();
            // The parameter name serves both as the declared name and as the default metadata term
            // of its value.
            if (string.IsNullOrEmpty(variableName))
            {
                throw new ArgumentException("Missing parameter name.");
            }

            // Build r-value.
            RValue value = BuildRValueFromVariableValue(staticEnvironment, variableName, parameter.VariableValue);
            
            // Add variable declaration.
            BuildVariableDeclaration(staticEnvironment, parameter, value);
            
            // Return initialization object.
            return new VariableInitialization(variableName, value);
        }

        /// <summary>
        /// Build the variable initialization instruction.
        /// </summary>
        /// <param name="staticEnvironment"></param>
        /// <param name="variable"></param>
        /// <returns></returns>
        private VariableInitialization BuildVariableInitialization(StaticEnvironment staticEnvironment, Variable variable)
        {
            // Check variable name.
            string variableName = variable.VariableName?.Trim();
            if (string.IsNullOrEmpty(variableName))
            {
                // This message says parameter although the item is a local variable.
                throw new ArgumentException("Missing parameter name.");
            }
            
            // Initialize value.
            RValue value = null;
            
            // Switch on type.
            switch (variable.Type)
            {
                // Null value.
                case VariableItemType.Empty:
                    // An empty variable still takes a declaration, so it can be referred to and
                    // its name cannot be reused.
                    value = new EmptyRValue();
                    break;
                
                // Static value.
                case VariableItemType.StaticValue:
                    // Only static values and custom rules get the variable name as their default
                    // metadata term.
                    value = BuildRValueFromVariableValue(staticEnvironment, variableName, variable.VariableValue);
                    break;
                
                // Object property value.
                case VariableItemType.ObjectPropertyValue:
                    value = BuildRValueFromPropertyValue(variable.PropertyValue);
                    break;
                
                // Call to another metadata extractor.
                case VariableItemType.RequestedValuesFromOtherService:
                    // The timeout is in milliseconds, per the receiving parameter's name.
                    value = BuildRValueFromMetadataExtractorReference(staticEnvironment, variable.MetadataExtractorComponentAlias, variable.ProviderInvokeConfigurationItems, variable.TimeoutValue, variable.ProviderConfiguration);
                    break;
                
                // Custom information extraction rule.
                case VariableItemType.CustomInformationExtractionRulesSpecifiedLocally:
                    value = BuildRValueFromCustomRule(staticEnvironment, variableName, variable.CustomRuleValue);
                    break;
                
                // Object filter.
                case VariableItemType.PropertyFilter:
                    value = BuildRValueFromPropertyFilter(staticEnvironment, variable.PropertyFilter);
                    break;
                
                // Unknown.
                default:
                    // An unknown variable type stops compilation of the whole procedure.
                    throw new ArgumentException("variable.type");
            }
            
            // Add variable declaration.
            BuildVariableDeclaration(staticEnvironment, variable, value);
            
            // Return initialization object.
            return new VariableInitialization(variable.VariableName.Trim(), value);
        }
    }
}
