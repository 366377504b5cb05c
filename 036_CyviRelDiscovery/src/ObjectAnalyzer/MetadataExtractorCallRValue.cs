/*
 * Supplies a variable value fetched from a remote metadata extractor component located by alias.
 * Connect registers a setter with the application extensions. The callback stores the component
 * reference in a field that GetValueRef, GetResults and PopulateThesaurus read and Disconnect
 * clears, and GetValueRef connects lazily when the field is empty. Each call requests metadata
 * with bounded retries and filters the suggestions by requested term, confidence threshold and
 * per-term strategy. It then tags the kept suggestions with the extractor alias and adds
 * configured defaults for requested terms that got no suggestion.
 */
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Discovery.Configuration.ObjectAnalyzer;
using CyviRel.Discovery.Configuration.ObjectAnalyzer.MetadataExtractor;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.Common;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace CyviRel.Discovery.ObjectAnalyzer
{
    public class MetadataExtractorCallRValue : RValue
    {
        private readonly string metadataExtractorComponentAlias;
        private readonly List<RequestTermSetting> requestTermSettings;
        private readonly uint timeoutInMs;
        private readonly object configuration;
        /// <summary>
        /// Set only through the callback installed by Connect and cleared by Disconnect; a
        /// component whose Target is null is never stored.
        /// </summary>
        private RemoteRef<IMetadataExtractorComponent> remoteMetadataExtractorComponent;
        private System.Action<string, MFilesAPI.ObjID> logMessageHandle;

        /// <summary>
        /// Re-evaluated on every use. An empty list means no term filtering, thresholds or
        /// strategies apply.
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> TermsToRequest => requestTermSettings.Select(x => x.TermName);

        /// <summary>
        /// Confidence given to the default suggestions added for terms the extractor did not
        /// answer.
        /// </summary>
        readonly double DefaultConfidence = 0.90;

        /// <summary>
        /// CustomData key under which each kept suggestion records this extractor's alias.
        /// </summary>
        const string ExtractorAlias = "ExtractorAlias";

        public MetadataExtractorCallRValue(string metadataExtractorComponentAlias, List<RequestTermSetting> requestTermSettings, uint timeoutInMs, object configuration, System.Action<string, MFilesAPI.ObjID> logMessageHandle = null)
        {
            this.metadataExtractorComponentAlias = metadataExtractorComponentAlias;
            this.requestTermSettings = requestTermSettings;
            this.timeoutInMs = timeoutInMs;
            this.configuration = configuration;
            this.logMessageHandle = logMessageHandle;
        }

        /// <summary>
        /// Gets the settings for the requested term
        /// (Terminology PDef, or a not known Term).
        /// </summary>
        /// <param name="term">The term or the terminology property definition ID as string.</param>
        /// <returns>A configuration setting or null, if not defined.</returns>
        private RequestTermSetting GetSettingsForRequestTerm(string term)
            => requestTermSettings.Where(x => x.TermName == term).FirstOrDefault();

        /// <summary>
        /// This method does not set the field itself; the field changes only when the installed
        /// callback runs.
        /// </summary>
        public void Connect(IApplicationContext applicationContext)
        {
            applicationContext.ServerAccess.ApplicationExtensions.InstallApplicationExtensionSetterByAlias<IMetadataExtractorComponent>(metadataExtractorComponentAlias, configuration, (remoteComponent) =>
            {
                SetMetadataExtractorComponent(remoteComponent);
            });
        }

        public void Disconnect(IApplicationContext applicationContext)
        {
            remoteMetadataExtractorComponent = null;
        }

        private void SetMetadataExtractorComponent(RemoteRef<IMetadataExtractorComponent> remoteComponent)
        {
            // A reference without a target is ignored, which leaves any previously stored
            // reference in place.
            if (remoteComponent.Target == null)
            {
                return;
            }
            remoteMetadataExtractorComponent = remoteComponent;
        }

        /// <summary>
        /// Merges the terminology of the connected metadata extraction service into the thesaurus.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="thesaurus">The thesaurus to populate.</param>
        /// <returns></returns>
        public override Task PopulateThesaurus(IOperationContext operationContext, SimpleThesaurus thesaurus)
        {
            // Runs on the thread pool and does nothing when no component with a target is
            // connected, leaving the thesaurus unchanged.
            return System.Threading.Tasks.Task.Run(() =>
            {
                if (remoteMetadataExtractorComponent != null && remoteMetadataExtractorComponent.Target != null)
                {
                    ITerminology terminology = remoteMetadataExtractorComponent.Target.GetTerminology(operationContext);
                    thesaurus.MergeThesaurus(terminology.Thesaurus);
                }
            });
        }
        private string GetObjectTypeIdByGuid(MFilesAPI.Vault vault, string guid)
            => vault.ObjectTypeOperations.GetObjectTypeIDByGUID(guid).ToString();

        private MetadataResult GetResults(
            RuntimeEnvironment runtimeEnvironment,
            MetadataRequest metadataRequest)
        {
            MetadataResult results = null;

            // Allows up to five attempts. After each failure the handler logs, reconnects and
            // waits (attempt index + 1) seconds, so the waits are 1, 2, 3, 4 and 5 seconds, 15
            // seconds in all, and they block the calling thread. If every attempt fails, results
            // stays null.
            const int MaxRetries = 5;
            var doRetry = true;
            for (var retryCount = 0; retryCount < MaxRetries; retryCount++)
            {
                if (!doRetry) break;
                doRetry = false;
                try
                {
                    var operationOptions = new OperationOptions()
                    {
                        TimeoutInMs = timeoutInMs
                    };

                    // An exception here, including one from a reference that is not yet set, is
                    // caught below and retried; timeoutInMs is passed with each attempt.
                    results = remoteMetadataExtractorComponent.Target.ExtractMetadata(
                        runtimeEnvironment.OperationContext,
                        metadataRequest,
                        operationOptions);
                }
                catch (System.Exception)
                {
                    logMessageHandle?.Invoke(
                        $"Error connecting to remote metadata extractor, will try again {(MaxRetries - retryCount)} times.",
                        metadataRequest.TargetObject.ObjID);
                    // Try reestablishing the connection. Maybe the service has been re initialized.
                    Connect(runtimeEnvironment.Application.ApplicationContext);

                    // Sleep for a bit.
                    Task.Delay((retryCount + 1) * 1000).Wait();
                    // Only a failed attempt sets doRetry, so a successful call ends the loop at
                    // the next check.
                    doRetry = true;
                }
            }
            return results;
        }

        /// <summary>
        /// Disabled gives null, which later admits any confidence; an unknown setting throws.
        /// </summary>
        private static double? ConvertConfidence(ConfidenceThreshold confidenceThreshold)
        {
            switch (confidenceThreshold)
            {
                case ConfidenceThreshold.disabled:
                    return null;
                case ConfidenceThreshold.TooLow:
                    return 0.75;
                case ConfidenceThreshold.GoodEnough:
                    return 0.85;
                case ConfidenceThreshold.Confident:
                    return 0.95;
                default:
                    throw new System.ArgumentException("confidenceThreshold");
            }
        }

        public override MetadataResult GetValueRef(RuntimeEnvironment runtimeEnvironment)
        {
            var metadataRequest = MetadataRequest.Rephrase(runtimeEnvironment.OriginalMetadataRequest, null, string.Empty);

            // Get results from the extractor component we have referred:
            if (remoteMetadataExtractorComponent == null)
            {
                // The first call connects lazily. Whether the reference is set by the time
                // GetResults runs depends on when the callback fires, and GetResults reconnects
                // and retries if the call fails.
                Connect(runtimeEnvironment.Application.ApplicationContext);
            }
            else if (remoteMetadataExtractorComponent.Target == null)
            {
                // A stored reference whose target has become null is reported as a missing service
                // instead of being reconnected.
                throw new System.ApplicationException(
                    @"Remote metadata extractor component has not been resolved.

A root cause may be that some required intelligence service application has not been 
properly installed to the vault or is not yet ready to provide metadata suggestions
(e.g. M-Files Smart Classifier or Information Extractor).

Please consult the Discovery installation and configuring instructions.
");
            }

            var results = GetResults(runtimeEnvironment, metadataRequest);

            // Null results mean every attempt failed; the variable then yields an empty result
            // instead of an error.
            if (results == null)
            {
                return new MetadataResult();
            }

            // There may be some requests that do not need to be returned 
            if (TermsToRequest.Any())
            {
                // The helper edits each suggestion in place. When it returns false, the suggestion
                // is removed and the index stepped back, so the next element, now shifted into
                // slot i, is not skipped.
                for (var i = 0; i < results.Suggestions.Count; i++)
                {
                    if (!SuggestionHelper.RemoveUnwantedPropertyDefIdsFromSuggestion(results.Suggestions[i], TermsToRequest.ToList()))
                    {
                        results.Suggestions.RemoveAt(i);
                        i--;
                    }
                }
            }

            // Gather single metadata suggestions with adequate confidence:
            var normalizedMetadataSuggestions = new MetadataSuggestionCollection();


            // Counts suggestions per property definition ID, as a string, over the list left after
            // the filtering above; ReplaceWhenOnlyOne and the not-found pass below use these
            // counts.
            var termCounts = new Dictionary<string, int>();
            foreach (var suggestion in results.Suggestions)
            {
                var filledPropertyDefId = -1;
                if (SuggestionHelper.TryGetPropertyDefId(suggestion, out filledPropertyDefId))
                {
                    if (!termCounts.ContainsKey(filledPropertyDefId.ToString()))
                        termCounts[filledPropertyDefId.ToString()] = 0;

                    termCounts[filledPropertyDefId.ToString()]++;
                }
            }

            // Holds the property definition IDs, as strings, that have already used their one slot
            // under the First strategy.
            HashSet<string> hasFirstMatchBeenAddedPerMetadataTerm = new HashSet<string>(); //Used by FIRST
            foreach (var metadataSuggestion in results.Suggestions)
            {
                int propertyDefId = -1;
                var isPropertyDefId = SuggestionHelper.TryGetPropertyDefId(metadataSuggestion, out propertyDefId);
                var requestTermName = isPropertyDefId ? propertyDefId.ToString() : null;
                
                // The setting is matched by property definition ID first and then by the
                // suggestion's Type; for example, a suggestion for property 1020 uses the setting
                // named "1020" if one exists.
                var settingForRequestTerm = this.GetSettingsForRequestTerm(requestTermName) ?? this.GetSettingsForRequestTerm(metadataSuggestion.Type);

                // A suggestion equal in value to one already kept is skipped before any strategy
                // bookkeeping, so it uses no First slot.
                var hasBeenAlreadyInSuggested = normalizedMetadataSuggestions.Where((x)=>x.ValueEquals(metadataSuggestion)).Count() > 0;
                if(hasBeenAlreadyInSuggested)
                {
                    continue;
                }

                var hasDynamicRequestTerms = requestTermSettings.Any();

                // When any request-term settings exist, suggestions that match none of them are
                // dropped; when none exist, every non-duplicate suggestion is kept.
                if (settingForRequestTerm == null && hasDynamicRequestTerms)
                    continue;

                var needsToContainAllConfidenceThreshold = true;
                if (hasDynamicRequestTerms)
                {
                    var confidence = ConvertConfidence(settingForRequestTerm.ConfidenceThreshold);

                    // Example: with GoodEnough, a suggestion at 0.80 fails because 0.80 < 0.85,
                    // while one at 0.85 passes; a disabled threshold passes everything.
                    needsToContainAllConfidenceThreshold = 
                        confidence.HasValue ? 
                        (metadataSuggestion.Confidence >= confidence.Value) : 
                        true;

                    switch (settingForRequestTerm.Strategy)
                    {
                        case MultipleSuggestionsStrategy.First:
                            {
                                // Suggestions without a property definition ID are not limited by
                                // First and are judged by confidence alone.
                                if (!isPropertyDefId)
                                {
                                    break;
                                }

                                // Only the first suggestion that reaches this point for a given ID
                                // can pass. It takes the slot even if it already failed the
                                // confidence check, so later suggestions for that ID are dropped
                                // either way.
                                needsToContainAllConfidenceThreshold &= !hasFirstMatchBeenAddedPerMetadataTerm.Contains(requestTermName);

                                hasFirstMatchBeenAddedPerMetadataTerm.Add(requestTermName);
                                break;
                            }
                        case MultipleSuggestionsStrategy.ReplaceWhenOnlyOne:
                            {
                                if (!isPropertyDefId)
                                {
                                    // Can't evaluate without property def id
                                    break;
                                }

                                // Kept only when the ID had a single suggestion; for example, two
                                // suggestions for the same ID give a count of 2, and both are
                                // dropped.
                                needsToContainAllConfidenceThreshold &= termCounts[requestTermName] < 2;
                                break;
                            }
                        // default to All 
                        default:
                            // Any other strategy keeps every suggestion that passed the confidence
                            // check.
                            break;
                    }
                }

                if (needsToContainAllConfidenceThreshold)
                {
                    // The suggestion must not already carry the alias key, since Dictionary.Add
                    // throws on a duplicate key.
                    if (metadataSuggestion.CustomData == null)
                        metadataSuggestion.CustomData = new Dictionary<string, string>();

                    // update this suggestion to contain the alias of this extractor, so that we can freeze
                    // the logic for resolving a remote intelligence component
                    metadataSuggestion.CustomData.Add(ExtractorAlias, metadataExtractorComponentAlias);
                    
                    normalizedMetadataSuggestions.Add(metadataSuggestion);
                }
            }

            // Add 'Not Found' overrides in case a termname is common to the suggestions,
            // but missing from the request list settings... 
            foreach (var requestTermName in TermsToRequest)
            {
                // A requested term counts as unanswered only when no suggestion left after the
                // first filtering has that property ID or that Type. A term whose suggestions were
                // all dropped later by confidence or strategy gets no default.
                if (!termCounts.ContainsKey(requestTermName) && !results.Suggestions.Any(x => x.Type == requestTermName))
                {
                    var requestTermSetting = this.GetSettingsForRequestTerm(requestTermName);

                    MetadataSuggestion missingMetadataSuggestion = null;
                    // The default reference takes precedence over the default text; with neither
                    // configured, nothing is added for the term.
                    if (!requestTermSetting.DefaultIdentifierValue.IsEmpty)
                    {
                        MFilesAPI.ObjID selected = new MFilesAPI.ObjIDClass()
                        {
                            ID = requestTermSetting.DefaultIdentifierValue.ID,
                            Type = requestTermSetting.DefaultIdentifierValue.ValueList,
                        };

                        missingMetadataSuggestion = new VaultReferenceMetadataSuggestion(
                          requestTermName,
                          selected,
                          DefaultConfidence);
                    }
                    else if (!string.IsNullOrEmpty(requestTermSetting.DefaultTextValue))
                    {
                        missingMetadataSuggestion = new TextValueMetadataSuggestion(requestTermName, requestTermSetting.DefaultTextValue, DefaultConfidence);
                    }

                    if (missingMetadataSuggestion != null)
                    {
                        // Defaults carry the term under "PropertyDefId" in CustomData instead of
                        // the extractor alias.
                        missingMetadataSuggestion.CustomData = new Dictionary<string, string>()
                            {
                                {"PropertyDefId", requestTermName}
                            };

                        normalizedMetadataSuggestions.Add(missingMetadataSuggestion);
                    }
                }
            }

            // Return the results:
            return new MetadataResult(normalizedMetadataSuggestions);
        }
    }
}
