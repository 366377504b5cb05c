using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;
using MFilesAPI;
using SolviVio.Configuration.Logging;

namespace CyviRel.BatchProcessor.Configuration
{
    /// <summary>
	/// Filter criteria for document crawling
	/// </summary>
    [DataContract]
    [JsonConfEditor]
    [Serializable]
    public class CrawlerFilterCriteria
    {
        #region Filtering Criteria

        /// <summary>
        /// Holds the list of class identifiers to be filtered in.
        /// </summary>
        [DataMember(Name = "filterClassIdentifiers", IsRequired = false)]
        [MFValueListItem(ValueList = MFBuiltInValueList.MFBuiltInValueListClasses, Required = false, AllowEmpty = true)]
        [JsonConfEditor(Label = "Include Objects by Class", ChildName = "Class", IsRequired = false, HelpText = "With this setting, you can set only objects with the specified classes to be included in the analysis.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public HashSet<MFIdentifier> AcceptedClassIdentifiers { get; set; } = new HashSet<MFIdentifier>();

        /// <summary>
        /// Holds the list of property and value pairs to be filtered in by properties.
        /// </summary>
        [DataMember(Name = "filterPropertySelection", IsRequired = false)]
        [JsonConfEditor(Label = "Include Objects by Property", ChildName = "Property Filter", IsRequired = false, HelpText = "With this setting, you can specify a property-based filter to control which objects are included in the analysis.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public HashSet<PropertyAndValueSelection> AcceptedPropertyIdentifiersWithValues { get; set; } = new HashSet<PropertyAndValueSelection> { new PropertyAndValueSelection() };

        /// <summary>
        /// List of file paths to be filtered in. Overrides ignored paths.
        /// </summary>
        [DataMember(Name = "acceptedFilePaths", IsRequired = false)]
        [JsonConfEditor(Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public List<string> AcceptedFilePaths { get; set; } = new List<string>();

        /// <summary>
        /// List of file paths to be filtered out. Can be overridden by accepted paths.
        /// </summary>
        [DataMember(Name = "ignoredFilePaths", IsRequired = false)]
        [JsonConfEditor(Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public List<string> IgnoredFilePaths { get; set; } = new List<string>();

        /// <summary>
        /// List of file extensions to be filtered in. Overrides ignored extensions.
        /// </summary>
        [DataMember(Name = "acceptedFileExtensions", IsRequired = false)]
        [JsonConfEditor(Label = "Include Objects by File Extension", IsRequired = false, ChildName = "Accepted File Extension", HelpText = "With this setting, you can set only files with the specified file extensions to be included in the analysis. Each entry represents one accepted extension.\r\n" +
            "The accepted extensions override the ignored extensions. This means that if there's something defined in the accepted extensions, the analysis doesn't check the ignored file extensions.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public HashSet<string> AcceptedFileExtensions { get; set; } = new HashSet<string>();

        /// <summary>
        /// List of file extensions to be filtered out. Can be overridden by accepted extensions.
        /// </summary>
        [DataMember(Name = "ignoredFileExtensions", IsRequired = false)]
        [JsonConfEditor(Label = "Exclude Documents with These File Extensions", IsRequired = false, ChildName = "Ignored File Extension", DefaultValue = "7z, accdb, dbx, dfb, exe, mbox, mdb, pst, rar, zip", HelpText = "With this setting, you can set files with the specified file extensions to be excluded from the analysis. Each entry represents one ignored extension. By default, the ignored extensions are 7z, accdb, dbx, dfb, exe, mbox, mdb, pst, rar, and zip.\r\n" +
            "The accepted extensions override the ignored extensions. This means that if there's something defined in the accepted extensions, the analysis doesn't check the ignored file extensions.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public HashSet<string> IgnoredFileExtensions { get; set; } = new HashSet<string>
        {
            "7z",
            "accdb",
            "dbx",
            "dfb",
            "exe",
            "mbox",
            "mdb",
            "pst",
            "rar",
            "zip"
        };

        /// <summary> Whether to unpack container files which are stored in the vault (e.g. zip, eml files) as part of the indexing pipeline. </summary>  
        [DataMember(Name = "unpackContainerFiles")]
        [JsonConfEditor(Label = "Unpack Container Files", Hidden = true, DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool UnpackContainerFiles { get; set; } = true;

        /// <summary>
        /// Evaluates whether the document should be filtered out of not by this filter.
        /// </summary>
        /// <param name="instanceModel">The component that is attempting to filter.</param>
        /// <param name="objectFileAccessor">The data object that represents the object and file that are potentially being filtered out.</param>
        /// <param name="indexingConfigurationEnabled">Whether indexing is enabled in the configuration.</param>
        /// <param name="vault">The vault.</param>
        /// <param name="parentLoggingContext">A parent logging context.</param>
        /// <returns>True if the object and file are filtered in and should be indexed.  False otherwise.</returns>
        public bool PassesFilteringRules(IInstanceModel instanceModel, IObjectFileAccessor objectFileAccessor, bool indexingConfigurationEnabled, Vault vault, ILoggingContext parentLoggingContext)
        {
            if (!indexingConfigurationEnabled)
            {
                return false;
            }

            // The lock is needed because the path lists, the class set and the property filter
            // state are shared instance fields. They are cleared and rebuilt on every call, so two
            // evaluations running at once would see each other's half-built state.
            lock (filterEvaluationLock)
            {
                // The working lists are rebuilt from the public settings on each call, so edits to
                // the settings take effect on the next evaluation without a reload.
                ignoredPaths.Clear();
                acceptedPaths.Clear();
                // Classes and property filters are resolved against the vault on every evaluation
                // rather than once. This costs a vault lookup per document, but it picks up
                // changes to the settings.
                LoadAcceptedClasses(vault);
                LoadAcceptedPropertyDetails(vault);

                using (var loggingContext = instanceModel.Logger?.BeginLoggingContext(parentLoggingContext, $"[{nameof(PassesFilteringRules)}]"))
                {
                    // An empty set of data types means no property filter is configured, and the
                    // property step is skipped. The object passes this step if any one of its
                    // property values matches; a single match is enough.
                    if (AcceptedPropertyDefinitions.CurrentDataTypes.Any())
                    {
                        var passesFilters = false;

                        foreach (PropertyValue propertyValue in objectFileAccessor.Properties)
                        {
                            if (PropertyDefinitionsPassFilterCriteria(propertyValue))
                            {
                                passesFilters = true;

                                break;
                            }
                        }

                        if (!passesFilters)
                        {
                            loggingContext?.Debug($"{objectFileAccessor.Id} is filtered by property definition filter.");

                            return false;
                        }
                    }

                    foreach (var filePath in AcceptedFilePaths)
                    {
                        // Paths are normalised by trimming, converting forward slashes to
                        // backslashes, dropping leading backslashes and lower-casing. For example,
                        // " /Projects/A " becomes "projects\a". The document path below gets the
                        // same treatment, so the prefix comparison works. Entries that are blank
                        // after normalising are dropped.
                        var path = filePath.Trim().Replace('/', '\\').TrimStart('\\').ToLowerInvariant();

                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            acceptedPaths.Add(path);
                        }
                    }

                    foreach (var filePath in IgnoredFilePaths)
                    {
                        var path = filePath.Trim().Replace('/', '\\').TrimStart('\\').ToLowerInvariant();

                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            ignoredPaths.Add(path);
                        }
                    }

                    // The class filter only applies when at least one class resolved. An empty set
                    // lets every class through.
                    if (acceptedClasses.Any() && !acceptedClasses.Contains(objectFileAccessor.Class))
                    {
                        loggingContext?.Debug($"{objectFileAccessor.Id} is filtered by class filter.");

                        return false;
                    }

                    // When any accepted extensions exist, only those pass, and the ignored list is
                    // never consulted. Entries are compared to the lower-cased extension as
                    // stored, so a stored entry with a leading dot or upper case would never match
                    // unless it was first run through ParseFileExtensions.
                    if (AcceptedFileExtensions.Any() && !AcceptedFileExtensions.Contains(objectFileAccessor.Extension.ToLower()))
                    {
                        loggingContext?.Debug($"{objectFileAccessor.Id} is filtered by accepted file extension filter.");

                        return false;
                    }

                    // The ignored extensions are checked only when the accepted set is empty,
                    // which is what lets accepted extensions override ignored ones.
                    if (!AcceptedFileExtensions.Any() && IgnoredFileExtensions.Contains(objectFileAccessor.Extension.ToLower()))
                    {
                        loggingContext?.Debug($"{objectFileAccessor.Id} is filtered by ignored file extension filter.");

                        return false;
                    }

                    // The original path property is read only when a path rule exists. A missing
                    // property leaves an empty path, which matches no non-empty prefix, so that
                    // object fails any accepted-path rule.
                    if (acceptedPaths.Any() || ignoredPaths.Any())
                    {
                        var path = "";

                        var pv = objectFileAccessor.Properties.SearchForPropertyEx((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefOriginalPath, true);

                        if (pv != null)
                        {
                            path = pv.Value.Value.ToString();
                        }

                        // Pipe characters are removed before the path is normalised the same way
                        // as the rules. Matching is by prefix, so "docs" also matches
                        // "docs2\file".
                        path = path.Replace("|", "").Trim().Replace('/', '\\').TrimStart('\\').ToLowerInvariant();

                        // The accepted-path check runs first, but a path that passes it is still
                        // rejected if it also starts with an ignored prefix.
                        if (acceptedPaths.Any() && !acceptedPaths.Any(p => path.StartsWith(p)))
                        {
                            loggingContext?.Debug($"{objectFileAccessor.Id} is filtered by accepted path filter.");

                            return false;
                        }

                        if (ignoredPaths.Any() && ignoredPaths.Any(p => path.StartsWith(p)))
                        {
                            loggingContext?.Debug($"{objectFileAccessor.Id} is filtered by ignored path filter.");

                            return false;
                        }
                    }

                    // Objects with no last-modified property are kept. Only a strictly earlier
                    // date excludes an object, so a date equal to the limit passes.
                    if (FilterLastModifiedDate != null)
                    {
                        var propertyValue = objectFileAccessor.Properties.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified);

                        if (propertyValue != null)
                        {
                            if ((DateTime)propertyValue.TypedValue.Value < FilterLastModifiedDate.Value)
                            {
                                loggingContext?.Debug($"{objectFileAccessor.Id} is filtered by last modified filter.");

                                return false;
                            }
                        }
                    }

                    // Reaching this point means every configured filter passed. Filters that were
                    // not configured count as passes.
                    loggingContext?.Debug($"{objectFileAccessor.Id} will not be filtered.");

                    return true;
                }
            }
        }

        private readonly List<string> acceptedPaths = new List<string>();
        private readonly List<string> ignoredPaths = new List<string>();
        private readonly HashSet<int> acceptedClasses = new HashSet<int>();
        private readonly ValidatedPropertyFilterValueDto AcceptedPropertyDefinitions = new ValidatedPropertyFilterValueDto();
        private readonly object filterEvaluationLock = new object();

        private void LoadAcceptedClasses(Vault vault)
        {
            // The set is cleared first so that removed classes do not linger between evaluations.
            acceptedClasses.Clear();

            if (AcceptedClassIdentifiers.Any())
            {

                MFIdentifierHelper.CreateCachedClassIds(vault, null);

                // Only the first identifier is checked for a numeric ID, so all entries are
                // treated the same way. Either every entry is used by ID, or every entry is
                // resolved through the helper.
                if (AcceptedClassIdentifiers.First().IsIDAvailable)
                {
                    foreach (var classIdentifier in AcceptedClassIdentifiers)
                    {
                        acceptedClasses.Add(classIdentifier.ID);
                    }
                }
                else
                {
                    foreach (var classIdentifier in AcceptedClassIdentifiers)
                    {
                        acceptedClasses.Add(MFIdentifierHelper.ResolveClassId(classIdentifier, vault, null));
                    }
                }
            }
        }

        private void LoadAcceptedPropertyDetails(Vault vault)
        {
            AcceptedPropertyDefinitions.ValidateAndPopulateValues(vault, AcceptedPropertyIdentifiersWithValues);
        }

        private bool PropertyDefinitionsPassFilterCriteria(PropertyValue propertyValue)
        {
            var isPassing = false;

            // A data type mapped to false accepts any property of that type without looking at its
            // value. A type mapped to true requires the property definition to be listed with
            // values.
            if (AcceptedPropertyDefinitions.CurrentDataTypes.ContainsKey(propertyValue.TypedValue.DataType))
            {
                if (!AcceptedPropertyDefinitions.CurrentDataTypes[propertyValue.TypedValue.DataType])
                {
                    isPassing = true;
                }

                else if (AcceptedPropertyDefinitions.ValuesByPropDefID.ContainsKey(propertyValue.PropertyDef))
                {
                    // For timestamps, the display value is parsed instead of the raw value. Other
                    // types use the raw value's string form.
                    var effectiveDataType = propertyValue.TypedValue.DataType == MFDataType.MFDatatypeTimestamp ?
                        propertyValue.TypedValue.DisplayValue :
                        propertyValue.TypedValue.Value.ToString();

                    // Every parse is attempted regardless of the data type. A failed parse leaves
                    // the type's default value (false, DateTime.MinValue, 0), and that default can
                    // still be compared below.
                    var acceptedBooleanValue = bool.TryParse(propertyValue.GetValueAsUnlocalizedText(), out bool boolValue);
                    var acceptedDateTimeValue = DateTime.TryParse(effectiveDataType, out DateTime datetimeValue);
                    var acceptedFloatingValue = float.TryParse(propertyValue.TypedValue.DisplayValue, out float floatValue);
                    var acceptedIntegerValue = int.TryParse(propertyValue.TypedValue.DisplayValue, out int intValue);

                    // The value check below uses only this property definition's value list. An
                    // empty value list makes any value of this property pass.
                    var currentValues = AcceptedPropertyDefinitions.ValuesByPropDefID[propertyValue.PropertyDef];
                    if (TextInputsPassFilterCriteria(propertyValue) ||
                       LookupBasedInputsValuesPassFilterCriteria(propertyValue) ||
                       currentValues.Contains(boolValue) ||
                       currentValues.Contains(datetimeValue) ||
                       currentValues.Contains(floatValue) ||
                       currentValues.Contains(intValue) ||
                       !currentValues.Any())
                    {
                        isPassing = true;
                    }
                }
            }

            return isPassing;
        }

        private bool TextInputsPassFilterCriteria(PropertyValue propertyValue)
        {
            var isPassing = false;

            if (
                propertyValue.TypedValue.DataType == MFDataType.MFDatatypeText ||
                propertyValue.TypedValue.DataType == MFDataType.MFDatatypeMultiLineText
               )
            {
                if (AcceptedPropertyDefinitions.ValuesByPropDefID.ContainsKey(propertyValue.PropertyDef))
                {
                    // An empty value list for this property means that any value passes.
                    if (!AcceptedPropertyDefinitions.ValuesByPropDefID[propertyValue.PropertyDef].Any())
                    {
                        return true;
                    }

                    // These flags are looked up by data type without a key check, so the filter
                    // state must contain entries for both text types whenever a text property is
                    // listed.
                    var shouldUseRegexMatching = AcceptedPropertyDefinitions.UseRegexByDataType[propertyValue.TypedValue.DataType];
                    var shouldIgnoreCase = AcceptedPropertyDefinitions.IgnoreCaseByDataType[propertyValue.TypedValue.DataType];
                    var shouldMatchSubstring = AcceptedPropertyDefinitions.CheckContentsByDataType[propertyValue.TypedValue.DataType];
                    var propertyValues = AcceptedPropertyDefinitions.ValuesByPropDefID[propertyValue.PropertyDef];
                    var filterStrings = new List<string>();
                    foreach (var val in propertyValues)
                    {
                        // Build up the filter string.
                        filterStrings.Add(shouldIgnoreCase ? ((string)val).ToLower() : (string)val);
                    }

                    // Windows line endings are turned into "\n", so multi-line filter values
                    // written with "\n" can match.
                    var displayValue = propertyValue.TypedValue.DisplayValue.Replace("\r\n", "\n");

                    if (shouldIgnoreCase)
                    {
                        // Ignore case by converting the inputs to lower case to simulate ignore the case.
                        displayValue = displayValue.ToLower();
                    }

                    if (!shouldUseRegexMatching)
                    {
                        if (!shouldMatchSubstring)
                        {
                            // If we should not use regex matching and we should not match substrings, check for exact equal.
                            isPassing = filterStrings.Contains(displayValue);
                        }
                        else
                        {
                            // If we should not use regex matching and we should match substrings, check that the display value contains the filter string.
                            foreach (var filterString in filterStrings)
                            {
                                if (displayValue.Contains(filterString))
                                {
                                    isPassing = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A new Regex is built for every filter string on every evaluation. An
                        // invalid pattern throws here, during filtering, rather than being caught
                        // earlier. The match is unanchored, so the pattern can match anywhere in
                        // the value unless it has its own anchors.
                        foreach (var filterString in filterStrings)
                        {
                            Regex regex;
                            if (shouldIgnoreCase)
                            {
                                // If we should use regex matching and we should ignore case, create a regex with the ignore case option.
                                regex = new Regex(filterString, RegexOptions.IgnoreCase);
                            }
                            else
                            {
                                // If we should use regex matching and we should not ignore case, create a regex with no option.
                                regex = new Regex(filterString);
                            }

                            // If we should use regex matching, check that the display value matches the regex.
                            if (regex.IsMatch(displayValue))
                            {
                                isPassing = true;
                                break;
                            }
                        }

                    }
                }
            }

            return isPassing;
        }

        private bool LookupBasedInputsValuesPassFilterCriteria(PropertyValue propertyValue)
        {
            var lookupBasedValues = AcceptedPropertyDefinitions.ValuesByPropDefID;

            if (PropertyValueHelper.TryGetValueAsLookup(propertyValue, out var lookup))
            {
                // Single lookups index the dictionary directly, so the property definition must be
                // present; this method is only reached after that check. The match is made on the
                // item GUID, not on the numeric ID.
                if (lookupBasedValues[propertyValue.PropertyDef].TryGetValue(lookup.ItemGUID, out _))
                {
                    return true;
                }
            }

            else if (PropertyValueHelper.TryGetValueAsLookups(propertyValue, out var lookups))
            {
                // Multi-select lookups pass if any one selected item's GUID is among the accepted
                // values.
                if (!lookupBasedValues.TryGetValue(propertyValue.PropertyDef, out var filterValues))
                {
                    return false;
                }

                foreach (var filterLookup in lookups)
                {
                    if (filterValues.Contains(((Lookup)filterLookup).ItemGUID))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Runs validation on the widget of a module to validate filtering
        /// configuration. This should compliment the module's configuration validation,
        /// and should can be called with module restart to validate the state of the
        /// configuration as a whole.
        /// </summary>
        /// <param name="application">Vault application context.</param>
        /// <param name="operationContext">The active operation</param>
        /// <returns>The custom validation results specific to the code. Empty if no validation
        /// issues were found.</returns>
        public IEnumerable<ValidationFinding> RunCustomValidation(
            VaultApplication application, IOperationContext operationContext)
        {
            // A null context adds an error finding, but validation carries on after it.
            if (operationContext == null)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error, nameof(CrawlerFilterCriteria), $"OperationContext cannot be null.");
            }

            ValidationFinding propertyIdentifierValidationFinding = null;

            // Values are validated against the vault only when at least one entry has a property
            // data type selected. The default single empty entry skips this step.
            if (AcceptedPropertyIdentifiersWithValues.Any(x => x.PropertyDatatype != default(ConfigurableMFDataType)))
            {
                // Besides validating, this call repopulates the shared filter state. Running
                // validation therefore also refreshes the state used during filtering.
                propertyIdentifierValidationFinding = AcceptedPropertyDefinitions.ValidateAndPopulateValues(
                    application.ApplicationContext.PermanentVault,
                    AcceptedPropertyIdentifiersWithValues
                );
            }

            if (propertyIdentifierValidationFinding == null)
            {
                yield break;
            }

            yield return propertyIdentifierValidationFinding;
        }

        /// <summary>
        /// Parses file extensions of string format into a HashSet of lower case strings organized by removing the extensions' beginning dot after trimming the formatted string.
        /// </summary>
        /// <param name="extensions">Unorganized HasSet of File extensions.</param>
        /// <returns>Organized HasSet of File extensions.</returns>
        public static HashSet<string> ParseFileExtensions(HashSet<string> extensions)
        {
            HashSet<string> hs = new HashSet<string>();
            foreach (var extension in extensions)
            {
                // Entries are trimmed, have their leading dots removed and are lower-cased; for
                // example, " .ZIP " becomes "zip". Blank results are dropped, and duplicates
                // collapse in the set.
                string extString = extension.Trim().TrimStart('.').ToLower();
                if (!string.IsNullOrWhiteSpace(extString))
                {
                    hs.Add(extString);
                }
            }
            return hs;
        }

        /// <summary>
        /// The date when the document was last modified. Filters result when the last modified date is before the set date.
        /// </summary>
        [DataMember(Name = "earliestLastModifiedDate", IsRequired = false)]
        [JsonConfEditor(Label = "Exclude Objects by Modification Date", IsRequired = false, DefaultValue = "", HelpText = "Exclude all objects which were last modified before the specified date.", TypeEditor = "date")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public DateTime? FilterLastModifiedDate { get; set; } = null;
    }
}
