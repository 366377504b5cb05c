/*
 * Holds the object filters for a batch run and decides, one object at a time, whether an object
 * passes them. The settings are data-contract properties shown in the configuration editor. On
 * every call, MatchesAnalysisCriteria turns them into lookup sets, resolving identifiers to vault
 * IDs through MFIdentifierHelper. It then tests the object's property values, object type, class,
 * file extension, original path and last-modified date in that order, and returns false at the
 * first test that fails. RunCustomValidation checks that the property filter names only text
 * properties, and ParseFileExtensions puts extensions into the lower-case form the extension
 * checks compare against.
 */
using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Helpers;
using MFilesAPI;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolviVio.Configuration;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;

namespace CyviRel.BatchProcessor.Configuration
{
    /// <summary>
    /// Only DataMember properties take part in data-contract serialization, so the private lookup
    /// sets below are not stored; MatchesAnalysisCriteria rebuilds them from the public lists each
    /// time it runs.
    /// </summary>
    [DataContract, Serializable]
    [JsonConfEditor]
    public class FilterCriteria
    {
        // If EarliestLastModifiedDate is configured, all objects which were last modified before this date
        //  will be excluded from the analysis.
        [DataMember(Name = "earliestLastModifiedDate", IsRequired = false)]
        [JsonConfEditor(Label = "Exclude Objects by Modification Date",
                        IsRequired = false,
                        DefaultValue = "",
                        HelpText = "Exclude all objects which were last modified before the specified date.",
                        TypeEditor = "date")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public DateTime? FilterLastModifiedDate { get; set; }

        /// <summary>
        /// Runs lazily as an iterator, so nothing is resolved until the caller enumerates the
        /// findings, and a property the helper cannot resolve throws during that enumeration
        /// instead of producing a finding. One error, named after the property, is yielded for each
        /// selected property whose data type is neither single-line nor multi-line text.
        /// </summary>
        public IEnumerable<ValidationFinding> RunCustomValidation(
                CyviRel.Extensibility.Framework.Applications.VaultApplication application,
                IOperationContext operationContext)
        {
            if (AcceptedPropertyIdentifiersWithValues.Any())
            {
                var vault = operationContext.TransactionVault;
                foreach (var selection in AcceptedPropertyIdentifiersWithValues)
                {
                    // ResolvePropertyDef reads through the helper's static caches and fills them
                    // from this vault on first use.
                    PropertyDef propertyDef = MFIdentifierHelper.ResolvePropertyDef(selection.PropertyIdentifier, vault);
                    if (propertyDef.DataType != MFDataType.MFDatatypeText && propertyDef.DataType != MFDataType.MFDatatypeMultiLineText)
                    {
                        yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            propertyDef.Name,
                            "The properties specified in the \"Include Objects by Property Value\" setting must be of the"
                            + "data type Text or Text (multi-line).");
                    }
                }
            }
        }

        // All file paths are stored as lowercase to be case insensitively paths so that we don't have to keep checking it over and over again.
        private List<string> acceptedPaths = new List<string>();
        private List<string> ignoredPaths = new List<string>();
        /// <summary>
        /// An empty set for object types or classes means that filter is off; otherwise the
        /// object's ID must be in the set.
        /// </summary>
        private HashSet<int> acceptedObjectTypes = new HashSet<int>();
        private HashSet<int> acceptedClasses = new HashSet<int>();
        /// <summary>
        /// Maps a property definition ID to the text values accepted for it; an empty value set
        /// accepts any value of that property.
        /// </summary>
        private Dictionary<int, HashSet<string>> acceptedPropertyDefIdAndValues = new Dictionary<int, HashSet<string>>();

        // Converts the file extensions to a consistent format (trimmed, no dot, lower case)
        public static HashSet<string> ParseFileExtensions(HashSet<string> extensions)
        {
            // Example: " .PDF" trims to ".PDF", loses its leading dot and becomes "pdf"; an entry
            // such as "." or "  " ends up empty and is dropped. Because the result is a new set,
            // entries that only differ before normalization, such as "PDF" and ".pdf", collapse
            // into one.
            HashSet<string> parsedExtensions = new HashSet<string>();
            foreach (string extension in extensions)
            {
                string parsedExtension = extension.Trim().TrimStart(new[] { '.' }).ToLower();
                if (!string.IsNullOrWhiteSpace((parsedExtension)))
                    parsedExtensions.Add(parsedExtension);
            }

            return parsedExtensions;
        }

        // Check wether or not the objfileaccessor matches the filter criterias.
        public bool MatchesAnalysisCriteria(IObjectFileAccessor objectFileAccessor, bool indexingConfigurationEnabled, Vault vault)
        {
            // The lookup sets are instance fields rebuilt on every call, so they reflect only the
            // configuration seen by the latest call; acceptedClasses and the property map are
            // cleared inside their own loaders.
            this.acceptedObjectTypes.Clear();
            this.ignoredPaths.Clear();
            this.acceptedPaths.Clear();

            // Indexing configuration enabled check:
            if (indexingConfigurationEnabled == false)
                return false;

            // Object Type
            foreach (var id in ObjectTypeFilterIdentifiers)
            {
                // An identifier that already carries an ID is used directly, otherwise the vault
                // resolves it by GUID or alias. Without a vault the entry is added as -1, which
                // then matches only an object type of -1.
                int resolvedId = id.IsIDAvailable ? id.ID : (vault == null ? -1 : MFIdentifierHelper.ResolveObjectTypeId(id, vault));
                this.acceptedObjectTypes.Add(resolvedId);
            }

            // Object Class
            LoadAcceptedClasses(vault);

            // Property Defs
            LoadAcceptedPropertiesAndValues(vault);
            // The property filter passes when at least one of the object's properties has a
            // configured definition ID and either that entry's value set is empty or it contains
            // the property's unlocalized text. Example: with {1056: {"A", "B"}}, an object whose
            // property 1056 reads "B" passes, one reading "C" fails, and one without property 1056
            // fails.
            if (acceptedPropertyDefIdAndValues.Any())
            {
                bool propertyMatch = false;

                foreach (PropertyValue objectFileAccessorProperty in objectFileAccessor.Properties)
                {
                    if (acceptedPropertyDefIdAndValues.Any(acceptedProperty => acceptedProperty.Key == objectFileAccessorProperty.PropertyDef &&
                                                                               (!acceptedProperty.Value.Any() || acceptedProperty.Value.Contains(objectFileAccessorProperty.GetValueAsUnlocalizedText()))))
                    {
                        propertyMatch = true;
                        break;
                    }
                }

                if (propertyMatch == false)
                    return false;
            }

            // Entries that are blank after trimming are skipped, because an empty prefix would
            // match every path.
            foreach (string acceptedPath in AcceptedFilePaths)
            {
                // Normalize the path: \\, not a leading slash and case insensitivity
                var path = acceptedPath.Trim().Replace('/', '\\').TrimStart('\\').ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(path))
                    this.acceptedPaths.Add(path);
            }

            foreach (string ignoredPath in IgnoredFilePaths)
            {
                var path = ignoredPath.Trim().Replace('/', '\\').TrimStart('\\').ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(path))
                    this.ignoredPaths.Add(path);
            }

            if (this.acceptedObjectTypes.Any() && !this.acceptedObjectTypes.Contains(objectFileAccessor.ObjectType))
                return false;

            if (this.acceptedClasses.Any() && !this.acceptedClasses.Contains(objectFileAccessor.Class))
                return false;

            // The object's extension is lower-cased but not otherwise normalized before the
            // lookup, so configured entries match only when stored in lower case, as
            // ParseFileExtensions produces them.
            if (this.AcceptedFileExtensions.Any() && !this.AcceptedFileExtensions.Contains(objectFileAccessor.Extension.ToLower()))
                return false;

            // The ignore list is checked only when no accepted extensions are set, so the
            // accepted extensions override it.
            if (!this.AcceptedFileExtensions.Any() && this.IgnoredFileExtensions.Contains(objectFileAccessor.Extension.ToLower()))
                return false;

            // When the built-in original path property is missing, the path stays empty; that
            // fails any non-empty accepted list but never matches an ignored entry.
            if (this.acceptedPaths.Any() || this.ignoredPaths.Any())
            {
                var path = "";
                var pathProperty = objectFileAccessor.Properties.SearchForPropertyEx((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefOriginalPath, true);
                if (pathProperty != null)
                {
                    // Example: "|Projects|/Alpha/Doc.PDF" loses its pipes and becomes
                    // "projects\alpha\doc.pdf", which an accepted entry "/Projects/" (normalized
                    // to "projects\") matches. StartsWith is a plain prefix test, so an entry
                    // "proj" would match as well.
                    path = pathProperty.Value.Value.ToString();
                }

                // Normalize the filepath: trim, remove pipes, \\, not a leading slash and case insensitivity
                var normalizedFilePath = path.Replace("|", "").Trim().Replace('/', '\\').TrimStart('\\').ToLowerInvariant();

                // if accepted returns and it dont match
                if (this.acceptedPaths.Any() && !this.acceptedPaths.Any(p => normalizedFilePath.StartsWith(p)))
                    return false;

                // if ignored returns and it matches
                if (this.ignoredPaths.Any() && this.ignoredPaths.Any(p => normalizedFilePath.StartsWith(p)))
                    return false;
            }

            // Objects last modified before the configured date are excluded; an object without the
            // built-in last-modified property passes this check.
            if (this.FilterLastModifiedDate != null)
            {
                var objectModifiedProperty = objectFileAccessor.Properties.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified);
                if (objectModifiedProperty != null && (DateTime)objectModifiedProperty.TypedValue.Value < this.FilterLastModifiedDate)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The first identifier decides the branch for all of them: if it carries an ID, every
        /// entry's ID is taken as is; otherwise each entry is resolved through the vault. With a
        /// null vault the caching call does nothing and ResolveClassId throws ArgumentException.
        /// </summary>
        private void LoadAcceptedClasses(Vault vault)
        {
            acceptedClasses.Clear();
            if (AcceptedClassIdentifiers.Any())
            {
                MFIdentifierHelper.CreateCachedClassIds(vault);
                if (AcceptedClassIdentifiers.First().IsIDAvailable)
                {
                    foreach (var id in AcceptedClassIdentifiers)
                    {
                        acceptedClasses.Add(id.ID);
                    }
                }
                else
                {
                    foreach (var id in AcceptedClassIdentifiers)
                    {
                        acceptedClasses.Add(MFIdentifierHelper.ResolveClassId(id, vault));
                    }
                }
            }
        }

        /// <summary>
        /// The first selection again decides whether IDs are taken as is or resolved through
        /// MFIdentifierHelper. Dictionary.Add throws ArgumentException when two selections end up
        /// with the same property ID.
        /// </summary>
        private void LoadAcceptedPropertiesAndValues(Vault vault)
        {
            acceptedPropertyDefIdAndValues.Clear();
            if (AcceptedPropertyIdentifiersWithValues.Any())
            {
                MFIdentifierHelper.CreateCachedPropertyDefs(vault);

                if (AcceptedPropertyIdentifiersWithValues.First().PropertyIdentifier.IsIDAvailable)
                {
                    foreach (PropertyAndValueSelection selection in AcceptedPropertyIdentifiersWithValues)
                    {
                        acceptedPropertyDefIdAndValues.Add(selection.PropertyIdentifier.ID, selection.ValueSet);
                    }
                }
                else
                {
                    foreach (PropertyAndValueSelection selection in AcceptedPropertyIdentifiersWithValues)
                    {
                        acceptedPropertyDefIdAndValues.Add(MFIdentifierHelper.ResolvePropertyDefId(selection.PropertyIdentifier, vault), selection.ValueSet);
                    }
                }
            }
        }

        /// <summary>
        /// Entries are resolved again on each call to MatchesAnalysisCriteria; an empty list lets
        /// every object type through.
        /// </summary>
        [DataMember(Name = "objectTypeFilterIdentifiers", IsRequired = false)]
        [MFObjType(AllowEmpty = true, Required = false)]
        [JsonConfEditor(Label = "Include Objects by Object Type", 
                        ChildName = "Object Type", 
                        IsRequired = false,
                        HelpText = "With this setting, you can set only objects with the specified object types to be included in the analysis.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public List<MFIdentifier> ObjectTypeFilterIdentifiers { get; set; } = new List<MFIdentifier>();

        /// <summary>
        /// Resolved into acceptedClasses by LoadAcceptedClasses; empty means every class passes.
        /// </summary>
        [DataMember(Name = "filterClassIdentifiers", IsRequired = false)]
        [MFValueListItem(ValueList = MFBuiltInValueList.MFBuiltInValueListClasses, Required = false, AllowEmpty = true)]
        [JsonConfEditor(Label = "Include Objects by Class", 
                        ChildName = "Class", 
                        IsRequired = false,
                        HelpText = "With this setting, you can set only objects with the specified classes to be included in the analysis.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [Feature("us51501_BatchProcessorFilteringEnhacements")]
        public HashSet<MFIdentifier> AcceptedClassIdentifiers { get; set; } = new HashSet<MFIdentifier>();

        /// <summary>
        /// Each selection pairs a property with a value set; when any selection exists, an object
        /// needs at least one matching property to pass.
        /// </summary>
        [DataMember(Name = "filterPropertySelection", IsRequired = false)]
        [JsonConfEditor(Label = "Include Objects by Property Value", ChildName = "Property", IsRequired = false,
            HelpText = "With this setting, you can set only objects with the specified property definition and value combinations" +
            "to be included in the analysis. The property definition must be of the data type Text or Text (multi-line)..")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [Feature("us51501_BatchProcessorFilteringEnhacements")]
        public HashSet<PropertyAndValueSelection> AcceptedPropertyIdentifiersWithValues { get; set; } = new HashSet<PropertyAndValueSelection>();

        /// <summary>
        /// Prefix filters on the original path, normalized on each call to lower case with
        /// backslashes and no leading separator; hidden in the editor.
        /// </summary>
        [DataMember(Name = "acceptedFilePaths", IsRequired = false)]
        [JsonConfEditor(Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public List<string> AcceptedFilePaths { get; set; } = new List<string>();

        [DataMember(Name = "ignoredFilePaths", IsRequired = false)]
        [JsonConfEditor(Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public List<string> IgnoredFilePaths { get; set; } = new List<string>();

        [DataMember(Name = "acceptedFileExtensions", IsRequired = false)]
        [JsonConfEditor(Label = "Include Objects by File Extension", IsRequired = false, ChildName = "Accepted File Extension",
           HelpText = "With this setting, you can set only files with the specified file extensions to be included in the analysis. Each entry " +
               "represents one accepted extension.\r\n" +
               "The accepted extensions override the ignored extensions. This means that if there's something defined in the accepted extensions, " +
               "the analysis doesn't check the ignored file extensions.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public HashSet<string> AcceptedFileExtensions { get; set; } = new HashSet<string>();

        /// <summary>
        /// The initializer and the editor DefaultValue list the same ten extensions.
        /// </summary>
        [DataMember(Name = "ignoredFileExtensions", IsRequired = false)]
        [JsonConfEditor(Label = "Exclude Documents with These File Extensions", 
                        IsRequired = false, 
                        ChildName = "Ignored File Extension", 
                        DefaultValue = "7z, accdb, dbx, dfb, exe, mbox, mdb, pst, rar, zip",
                        HelpText = "With this setting, you can set files with the specified file extensions to be excluded from the analysis. Each entry represents one ignored extension. By default, the ignored extensions are 7z, accdb, dbx, dfb, exe, mbox, mdb, pst, rar, and zip.\r\n"
                      + "The accepted extensions override the ignored extensions. This means that if there's something defined in the accepted extensions, the analysis doesn't check the ignored file extensions.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public HashSet<string> IgnoredFileExtensions { get; set; } = new HashSet<string> { "7z", "accdb", "dbx", "dfb", "exe", "mbox", "mdb", "pst", "rar", "zip" };

        [DataMember(Name = "unpackContainerFiles")]
        [JsonConfEditor(Label = "Unpack Container Files", Hidden = true, DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool UnpackContainerFiles { get; set; } = true;
    }
}
