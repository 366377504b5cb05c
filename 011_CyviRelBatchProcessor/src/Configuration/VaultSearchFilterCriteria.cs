/*
 * Builds the search that selects vault objects for a scenario. GetSearchConditions converts the
 * conditions administrators stored into API form. It then makes sure built-in conditions are
 * present: the object has files, is not deleted, and, unless multi-file documents are wanted, is a
 * single-file object. A stored condition counts as already present when its JSON text equals that
 * of a built-in, so duplicates are not added. RunCustomValidation only checks that an operation
 * context was given.
 */
using System.Collections.Generic;
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;
using MFilesAPI;

namespace CyviRel.BatchProcessor.Configuration
{
    [System.Serializable]
    [System.Runtime.Serialization.DataContract]
    [JsonConfEditor]
    public class VaultSearchFilterCriteria
    {
        /// <summary>
        /// Search conditions to create a collection of objects for analysis.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "searchConditions", IsRequired = false)]
        [JsonConfSearchConditionsJAEditor(ChildName = "Search Conditions", Label = "Search Conditions", IsRequired = false, HelpText = "The search conditions to use for the scenario. Some conditions are included by default, but will not be visible in the editor - HasFiles = Yes, Deleted = No. If the scenario is configured for Classification, Single File = Yes will also be included.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public SearchConditionsJA SearchConditions { get; set; } = new SearchConditionsJA();

        /// <summary>
        /// Yields one warning when operationContext is null and nothing otherwise; the application
        /// argument is not read.
        /// </summary>
        public IEnumerable<ValidationFinding> RunCustomValidation(CyviRel.Extensibility.Framework.Applications.VaultApplication application, CyviRel.Extensibility.Applications.IOperationContext operationContext)
        {
            if (operationContext == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Warning, "VaultSearchFilterCriteria", "OperationContext cannot be null.");
            }
        }

        /// <summary>
        /// Gets the search conditions as API object.
        /// </summary>
        /// <param name="vault">Vault</param>
        /// <param name="processEmptyFiles">Whether to process empty files (size 0).</param>
        /// <param name="processMdfs">Whether to process multi-file documents.</param>
        /// <returns>Search conditions</returns>
        public SearchConditions GetSearchConditions(Vault vault, bool processEmptyFiles, bool processMdfs)
        {
            // Create standard conditions for the scenario
            var standardSc = new SearchCondition();
            // Equality with true on the has-files value, so objects without files are excluded.
            standardSc.ConditionType = MFConditionType.MFConditionTypeEqual;
            standardSc.Expression.SetFileValueExpression(MFFileValueType.MFFileValueTypeHasFiles);
            standardSc.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, true);
            // The JSON-convertible copies are used only to produce text for comparison with the
            // stored conditions in the loop below.
            var standardScConverted = new SearchConditionJA(standardSc);

            var notDeletedSc = new SearchCondition();
            notDeletedSc.ConditionType = MFConditionType.MFConditionTypeEqual;
            // Equality with false on the deleted status, so deleted objects are excluded.
            notDeletedSc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted, null);
            notDeletedSc.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
            var notDeletedScConverted = new SearchConditionJA(notDeletedSc);

            var notMdfSc = new SearchCondition();
            notMdfSc.ConditionType = MFConditionType.MFConditionTypeEqual;
            // Equality with true on the built-in single-file property, which leaves multi-file
            // documents out.
            notMdfSc.Expression.DataPropertyValuePropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject;
            notMdfSc.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, true);
            var notMdfScConverted = new SearchConditionJA(notMdfSc);

            var isSingleFileSearchCondition = new SearchCondition();
            isSingleFileSearchCondition.ConditionType = MFConditionType.MFConditionTypeGreaterThan;
            isSingleFileSearchCondition.Expression.SetFileValueExpression(MFFileValueType.MFFileValueTypeHasFiles);
            isSingleFileSearchCondition.TypedValue.SetValue(MFDataType.MFDatatypeInteger, 0);
            var convertedIsSingleFileSc = new SearchConditionJA(isSingleFileSearchCondition);

            // If scenario has no defined search conditions, return the standard search conditions
            if (SearchConditions.Count == 0)
            {
                // With nothing stored, the result holds only the built-ins: two conditions, or
                // three when processMdfs is false.
                var sc = new SearchConditions();
                sc.Add(-1, standardSc);
                sc.Add(-1, notDeletedSc);

                if (!processMdfs)
                {
                    sc.Add(-1, notMdfSc);
                }

                return sc;
            }

            // If scenario has defined search conditions, return them, while also ensuring that the standard search conditions are included
            var cleanSearch = SearchConditions.ToApiObject(vault);
            // Each flag records whether one built-in already appears among the stored conditions.
            bool scIncluded = false;
            bool notDeletedScIncluded = false;
            bool notMdfScIncluded = false;

            int count = 1;
            foreach (var sc in cleanSearch)
            {
                // Each stored condition is wrapped and serialized the same way as the built-ins.
                // Matching is by exact JSON text, so only a condition that serializes identically
                // to a built-in counts as present.
                var conv = new SearchConditionJA((SearchCondition)sc);
                var json = conv.ToJson(false);

                // The else-if chain means one stored condition can match only one built-in. For
                // example, stored conditions for not deleted and has files set two flags, and
                // neither condition is appended again.
                if (json == standardScConverted.ToJson(false))
                {
                    scIncluded = true;
                }
                else if (json == notDeletedScConverted.ToJson(false))
                {
                    notDeletedScIncluded = true;
                }
                else if (json == notMdfScConverted.ToJson(false))
                {
                    notMdfScIncluded = true;
                }

                count++;
            }

            // Missing built-ins are appended after the stored conditions, which are kept as they
            // are and in their order.
            if (!scIncluded)
            {
                cleanSearch.Add(-1, standardSc);
            }

            if (!notDeletedScIncluded)
            {
                cleanSearch.Add(-1, notDeletedSc);
            }

            // The single-file condition is added only when multi-file documents are excluded. When
            // processMdfs is true, a stored single-file condition still stays in place.
            if (!processMdfs && !notMdfScIncluded)
            {
                cleanSearch.Add(-1, notMdfSc);
            }

            // Returns the converted stored conditions plus whichever built-ins were missing.
            return cleanSearch;
        }
    }
}
