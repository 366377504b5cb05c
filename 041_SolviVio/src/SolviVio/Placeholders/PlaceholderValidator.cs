using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using SolviVio.Resources;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// A helper class that can validate that a placeholder/placeholder template is valid.
    /// </summary>
    public class PlaceholderValidator
    {
        /// <summary>
        /// The vault to operate against.
        /// </summary>
        public MFilesAPI.Vault Vault { get; private set; }

        /// <summary>
        /// The configuration being validated.
        /// </summary>
        public IConfiguration Configuration { get; private set; }

        /// <summary>
        /// The validation results to report the detected issues to.
        /// </summary>
        public ValidationResultBase Results { get; private set; }

        /// <summary>
        /// Placeholder parsing settings.
        /// </summary>
        public PlaceholderTemplateSettings Settings { get; set; }

        /// <summary>
        /// Creates a new instance of <see cref="PlaceholderValidator"/>.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="configuration"></param>
        /// <param name="results"></param>
        /// <param name="settings"></param>
        public PlaceholderValidator(MFilesAPI.Vault vault, IConfiguration configuration, ValidationResultBase results, PlaceholderTemplateSettings settings)
        {
            if (vault == null)
                throw new ArgumentNullException("vault");
            if (configuration == null)
                throw new ArgumentNullException("configuration");
            if (results == null)
                throw new ArgumentNullException("results");

            Vault = vault;
            Configuration = configuration;
            Results = results;
            Settings = settings;
        }

        /// <summary>
        /// Validates the provided <see cref="PlaceholderTemplate"/>.
        /// </summary>
        /// <param name="templateStr">The placeholder template.</param>
        /// <param name="itemName"></param>
        /// <param name="required"></param>
        /// <param name="canBeEmpty"></param>
        /// <returns></returns>
        public bool ValidatePlaceholderTemplate(TranslatableContent templateStr, string itemName, bool required = true, bool canBeEmpty = true)
        {
            // A null value or one with no translations is treated the same as an empty string.
            if (templateStr == null || templateStr.Count == 0)
            {
                return HandleEmpty(itemName, required, canBeEmpty);
            }

            var isValid = true;
            foreach (TranslatableValue value in templateStr)
            {
                // A translation without a culture keeps the plain item name. Otherwise the culture
                // is appended, e.g. "Title (en)".
                var translationName = getNameForTranslation(itemName, value);

                // The call comes before && isValid, so every translation is validated and reported
                // even after one fails.
                isValid = ValidatePlaceholderTemplate(value.Text, translationName, required, canBeEmpty) && isValid;
            }

            return isValid;
        }

        /// <summary>
        /// Validates the provided <see cref="PlaceholderTemplate"/>.
        /// </summary>
        /// <param name="templateStr">The placeholder template.</param>
        /// <param name="itemName"></param>
        /// <param name="required"></param>
        /// <param name="canBeEmpty"></param>
        /// <returns></returns>
        public bool ValidatePlaceholderTemplate(string templateStr, string itemName, bool required = true, bool canBeEmpty = true)
        {
            if (string.IsNullOrWhiteSpace(templateStr))
            {
                return HandleEmpty(itemName, required, canBeEmpty);
            }

            var template = Parse(templateStr);

            // Perform default structure item & text validation.
            return PerformDefaultValidation(template, itemName, required);
        }

        /// <summary>
        /// Validates the provided <see cref="Placeholder"/>.
        /// </summary>
        /// <param name="placeholderStr">The placeholder to validate.</param>
        /// <param name="itemName">The item name to use in any error message.</param>
        /// <param name="required"></param>
        /// <param name="canBeEmpty"></param>
        /// <returns></returns>
        public bool ValidatePlaceholder(TranslatableContent placeholderStr, string itemName, bool required = true, bool canBeEmpty = true)
        {
            if (placeholderStr == null || placeholderStr.Count == 0)
            {
                return HandleEmpty(itemName, required, canBeEmpty);
            }

            var isValid = true;
            foreach (TranslatableValue value in placeholderStr)
            {
                var translationName = getNameForTranslation(itemName, value);

                isValid = ValidatePlaceholder(value.Text, translationName, required, canBeEmpty) && isValid;
            }

            return isValid;
        }

        /// <summary>
        /// Validates the provided <see cref="Placeholder"/>.
        /// </summary>
        /// <param name="placeholderStr">The placeholder to validate.</param>
        /// <param name="itemName">The item name to use in any error message.</param>
        /// <param name="required"></param>
        /// <param name="canBeEmpty"></param>
        /// <param name="validTypes">The supported types for this placeholder's context type (the type you get after resolving the placeholder if following the flow of levels), or <c>null</c> to skip this validation.</param>
        /// <param name="validValueLists">The valid value lists a placeholder resolving into a value list value must reference, or <c>null</c> to skip this validation.</param>
        /// <returns></returns>
        public bool ValidatePlaceholder(string placeholderStr, string itemName, bool required = true, bool canBeEmpty = true, ExpansionContextType[] validTypes = null, int[] validValueLists = null)
        {
            if (string.IsNullOrWhiteSpace(placeholderStr))
            {
                return HandleEmpty(itemName, required, canBeEmpty);
            }

            bool isIndirectlyValid = true;

            var template = Parse(placeholderStr);

            // A single placeholder must parse to exactly one child, and that child must be a
            // placeholder. "%a% text" has two children and fails here.
            if (template.ChildCount != 1 || template.Children.First().Type != PlaceholderNodeType.Placeholder)
            {
                isIndirectlyValid = false;

                Results.ReportCustomFailure(Configuration, null, itemName, TextResources.PlaceholderMoreThanOneError, true);
            }
            else
            {
                var placeholder = (template.Children.First(c => c.Type == PlaceholderNodeType.Placeholder) as Placeholder);
                // The type check runs only when validTypes is non-empty. A placeholder with no
                // levels (Empty) is never rejected by it.
                if (validTypes != null && validTypes.Length != 0 && placeholder.ContextType != ExpansionContextType.Empty && 
                    false == validTypes.Contains(placeholder.ContextType))
                {

                    var foundType = Enum.GetName(typeof(ExpansionContextType), placeholder.ContextType);

                    var supportedTypesDescriptions = new List<string>();
                    foreach (var validType in validTypes)
                    {
                        supportedTypesDescriptions.Add(Enum.GetName(typeof(ExpansionContextType), validType));
                    }

                    var message = string.Format(TextResources.PlaceholderInvalidDatatype, foundType, string.Join(", ", supportedTypesDescriptions));

                    isIndirectlyValid = false;

                    Results.ReportCustomFailure(Configuration, itemName, placeholder.Text, message, true);

                }

                if (placeholder.ContextType == ExpansionContextType.ObjectCollection || placeholder.ContextType == ExpansionContextType.ValueList)
                {
                    if (validValueLists != null)
                    {
                        var level = placeholder.Levels.Last();

                        // -1 marks "no value list could be determined". In that case the value
                        // list check is skipped instead of failed.
                        var valueList = -1;
                        var pvalueHandler = level.Handler as IPropertyValueCommandHandler;
                        var objTypeHandler = level.Handler as IObjTypeCommandHandler;

                        // A property based on a value list takes priority. An object type handler
                        // is used only when no such property applies.
                        if (pvalueHandler != null && pvalueHandler.PropertyDef != null && pvalueHandler.PropertyDef.BasedOnValueList)
                            valueList = pvalueHandler.PropertyDef.ValueList;
                        else if (objTypeHandler != null && objTypeHandler.ObjType != null)
                            valueList = objTypeHandler.ObjType.ID;

                        if (valueList != -1 && false == validValueLists.Contains(valueList))
                        {
                            // Each name lookup is a vault call, one for the found list and one per
                            // allowed list, and it runs only on a mismatch.
                            var foundValueList = Vault.ValueListOperations.GetValueList(valueList).NameSingular;
                            
                            var supportedValueLists = new List<string>();
                            foreach (var validValueList in validValueLists)
                            {
                                supportedValueLists.Add(Vault.ValueListOperations.GetValueList(validValueList).NameSingular);
                            }

                            var message = string.Format(TextResources.PlaceholderInvalidValueListReference, foundValueList, string.Join(", ", supportedValueLists));

                            isIndirectlyValid = false;

                            Results.ReportCustomFailure(Configuration, itemName, placeholder.Text, message, true);
                        }

                    }
                }
            }

            // Default validation comes first in the expression, so structure references and parse
            // issues are always reported, even when a check above already failed.
            return PerformDefaultValidation(template, itemName, required) && isIndirectlyValid;
        }

        private bool HandleEmpty(string itemName, bool required, bool canBeEmpty)
        {
            // canBeEmpty overrides required, so an empty value then passes without any report.
            if (canBeEmpty)
            {
                return true;
            }

            // The failure is reported with severity taken from required. The result is false only
            // when the value is required.
            Results.ReportCustomFailure(Configuration, null, itemName, TextResources.PlaceholderMissingError, required);
           
            return false == required;
        }

        private PlaceholderTemplate Parse(string text)
        {
            return new PlaceholderTemplate(Vault, text, Settings);
        }

        private bool PerformDefaultValidation(PlaceholderTemplate template, string itemName, bool required)
        {
            var isValid = true;

            // First, validate structure items.
            foreach (var referencedItem in template.GetResolvedStructureReferences())
            {
                // Report it as missing if applicable.
                ReportStructureItemFound(referencedItem, required);
            }

            // Then validate issues.
            foreach (var issue in template.Validate())
            {
                Results.ReportCustomFailure(Configuration, itemName, issue.Source.Text, issue.Message, required);
                // Issues are always reported, but they fail the validation only when the item is
                // required.
                if (isValid & required) isValid = false;
            }

            return isValid;
        }

        private void ReportStructureItemFound(MFIdentifier item, bool required)
        {
            // Only resolved identifiers can be reported, because the resolved type decides which
            // kind of item is recorded. Other resolved types are ignored.
            if (item == null) throw new ArgumentNullException(nameof(item));
            else if (false == item.IsResolved) throw new ArgumentException(nameof(item));

            if (item.ResolvedType == typeof(MFilesAPI.ObjType))
                Results.ObjTypeFound(Configuration, item, required, true);
            else if (item.ResolvedType == typeof(MFilesAPI.ObjectClass))
                Results.ClassFound(Configuration, item, required, true);
            else if (item.ResolvedType == typeof(MFilesAPI.PropertyDef))
                Results.PropertyDefFound(Configuration, item, required, true);
            else if (item.ResolvedType == typeof(MFilesAPI.State))
                Results.StateFound(Configuration, item, null, required, true);
        }

        private string getNameForTranslation(string itemName, TranslatableValue value)
        {
            if (string.IsNullOrEmpty(value.CultureOrLanguage))
                return itemName;

            return $"{itemName} ({value.CultureOrLanguage})";
        }
    }
}
