/*
 * Turns a status response from the metadata prediction service into the dashboard's model status
 * rows. ProcessStatusResponse runs the steps in order: it maps the classifier retrieval state,
 * builds the status rows, stores the classifier model status, then derives the rows actually
 * shown. Building the rows ranks and caps the reported statuses at the configured limit. When the
 * limit is not reached, it adds placeholder rows for configured property, class and language
 * combinations the service did not report. Property and class names are cached in the shared
 * dashboard data, and configured candidate patterns are attached to each row.
 */
using CyviRel.ServerBackends.MetadataPredictor.Client;
using CyviRel.ServerBackends.MetadataPredictor.Client.Configuration;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Response;
using CyviRel.ServerBackends.MetadataPredictor.Client.Utils;
using CyviRel.SmartMetadata.Dashboard.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.SmartMetadata
{
    public class StatusProcessor
    {
        private readonly MetadataPredictorApplication application;
        private readonly MetadataPredictorIntelligenceProvider provider;
        private readonly CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration ClientConfiguration;
        private readonly Dictionary<int, IEnumerable<string>> configuredPatternsByPropertyId;
        /// <summary>
        /// Read through the provider on every access, so the dashboard data and the status limit
        /// are those the provider holds at the time of each use.
        /// </summary>
        private MetadataPredictorDashboardData DashboardData => provider.DashboardData;
        private int MaximumStatusCount => (int)provider.CustomConfiguration.DashboardStatusLimit;
        public StatusProcessor(MetadataPredictorApplication application, MetadataPredictorIntelligenceProvider provider, CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration clientConfig)
        {
            this.application = application;
            this.provider = provider;
            this.ClientConfiguration = clientConfig;
            // Keeps only properties that have at least one candidate pattern, keyed by property
            // id. ToDictionary throws if two configured properties share an id.
            this.configuredPatternsByPropertyId = ClientConfiguration.Properties
                .Where(x => x.CandidatePatterns?.Any() == true)
                .ToDictionary(x => x.Id, x => x.CandidatePatterns);
        }
        /// <summary>
        /// The order matters: UpdateStatusesShownOnDashboard reads the ModelStatuses written by
        /// UpdateStatuses, so it has to run last.
        /// </summary>
        public void ProcessStatusResponse(StatusResponse statusResponse)
        {
            DashboardData.ClassifierRetrievalState = GetClassifierModelRetrievalState(statusResponse.ClassifierModelRetrievalStatus);
            UpdateStatuses(statusResponse);
            UpdateClassifierModelStatus(statusResponse);
            UpdateStatusesShownOnDashboard();
        }
        /// <summary>
        /// Maps the service's retrieval status onto the dashboard enum one to one. Any value not
        /// listed becomes Unknown.
        /// </summary>
        private ClassifierModelRetrievalState GetClassifierModelRetrievalState(ModelRetrievalStatus classifierModelRetrievalStatus)
        {
            switch (classifierModelRetrievalStatus)
            {
                case ModelRetrievalStatus.Success:
                    return ClassifierModelRetrievalState.Success;
                case ModelRetrievalStatus.Error:
                    return ClassifierModelRetrievalState.Error;
                case ModelRetrievalStatus.CannotBeResolved:
                    return ClassifierModelRetrievalState.CanNotBeResolved;
                case ModelRetrievalStatus.NoModelAvailable:
                    return ClassifierModelRetrievalState.NoModelAvaliable;
                default:
                    return ClassifierModelRetrievalState.Unknown;
            }
        }
        private void UpdateStatuses(StatusResponse statusResponse)
        {
            var maximumStatusCount = this.MaximumStatusCount;
            var statusDataTruncated = false;
            var vault = this.application.ApplicationContext.PermanentVault;
            var ValueListId = this.ClientConfiguration.ClassValueListId;
            var displayStatuses = new List<DashboardModelStatus>();
            // A null status list is treated as empty, so the method still runs the padding branch
            // below.
            var retrievedStatuses = statusResponse.ModelStatuses?.ToList() ?? new List<CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelStatus>();
            var totalRetrieved = retrievedStatuses.Count;
            if (totalRetrieved > 0)
            {
                IEnumerable<CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelStatus> statusesToDisplay;
                IEnumerable<CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelStatus> statusesToNotDisplay;
                // At or under the limit, the service's order is kept as is. Sorting is only needed
                // when some rows must be hidden.
                if (totalRetrieved <= maximumStatusCount)
                {
                    statusesToDisplay = retrievedStatuses;
                    statusesToNotDisplay = new List<CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelStatus>();
                }
                else
                {
                    // Sorts the list in place with StatusComparer so the highest-ranked statuses
                    // come first. Take and Skip then split that sorted list at the limit. For
                    // example, with a limit of 10 and 14 statuses, the top 10 are shown and 4 are
                    // hidden.
                    retrievedStatuses.Sort(new StatusComparer());
                    statusesToDisplay = retrievedStatuses.Take(maximumStatusCount);
                    statusesToNotDisplay = retrievedStatuses.Skip(maximumStatusCount);
                }
                // True only when the service reported more statuses than the limit allows. A count
                // exactly at the limit is not truncated here, but the padding step below can still
                // set this flag.
                statusDataTruncated = totalRetrieved > maximumStatusCount;

                foreach (var modelStatus in statusesToDisplay)
                {
                    var propertyid = modelStatus.PropertyId;
                    var classId = modelStatus.ClassId;
                    // Must run before the two dictionary lookups below: it always stores an entry
                    // for both ids, so the indexers cannot miss.
                    UpdatePropertyAndClassNames(propertyid, classId, ValueListId);
                    var dashboardModelStatus = new DashboardModelStatus(modelStatus)
                    {
                        PropertyName = DashboardData.PropertyNameById[propertyid],
                        ClassName = DashboardData.ClassNameById[classId]
                    };
                    // Appends the configured pattern entries for this row's property.
                    AddPatternInfo(dashboardModelStatus, statusResponse);
                    displayStatuses.Add(dashboardModelStatus);
                }
                // This Select is deferred. The name lookups and row creation happen each time
                // HiddenStatuses is enumerated, not here.
                DashboardData.HiddenStatuses = statusesToNotDisplay.Select(x =>
                {
                    var propertyid = x.PropertyId;
                    var classId = x.ClassId;
                    UpdatePropertyAndClassNames(propertyid, classId, ValueListId);
                    return new DashboardModelStatus(x)
                    {
                        PropertyName = DashboardData.PropertyNameById[propertyid],
                        ClassName = DashboardData.ClassNameById[classId]
                    };
                });
            }

            // When truncated, no placeholder rows are added, since there is already no room for
            // them.
            if (statusDataTruncated)
            {
                // We already have too many statuses to display, so no need to find expected but not reported models.
                DashboardData.ModelStatuses = displayStatuses;
                DashboardData.ModelStatusWarning = statusDataTruncated;
                return;
            }
            else
            {
                // Heuristic: Find models that are expected but missing from retrieved statuses, check if some other language model exists.
                // If other language model exists, skip the missing model.
                var retrievedModelIds = retrievedStatuses.Select(x => x.GetAsModelIdentifier()).ToHashSet();
                // The distinct languages of all reported models. OtherLanguageStatusesExist tries
                // each of them.
                var retrievedLanguages = retrievedModelIds.Select(modelId => modelId.LanguageId).ToHashSet();
                // Property ids the service reports as waiting for indexing. A null list counts as
                // none queued.
                var queuedPropertyIds = statusResponse.PropertiesQueuedForIndexing?.ToHashSet() ?? new HashSet<int>();

                // Starts as the reported model ids. Each added placeholder's id is then put into
                // it, so an id is never padded twice.
                var expectedMissingModelIds = new HashSet<ModelIdentifier>(retrievedModelIds);
                // These should be specific model identifiers if property has configured language specific models.
                foreach (var expectedModelId in GetExpectedModelIdentifiers(retrievedModelIds))
                {
                    // An expected model is padded only when it was not reported and no reported
                    // model has the same property, class and class property under another
                    // language. For example, if (en, P5, C3) is reported, the expected (fi, P5,
                    // C3) is skipped.
                    if (!expectedMissingModelIds.Contains(expectedModelId) && !OtherLanguageStatusesExist(retrievedLanguages, expectedModelId, retrievedModelIds))
                    {
                        // Padding with missing model statuses might cause us to go above the limit.
                        statusDataTruncated = displayStatuses.Count >= maximumStatusCount;
                        if (statusDataTruncated)
                        {
                            break;
                        }
                        var propertyId = expectedModelId.PropertyId.Value;
                        var classId = expectedModelId.ClassId.Value;
                        var localStatusType = LocalStatusType.ModelUnavailable;
                        var statusType = StatusType.NotEnoughSamples;
                        // Queued indexing takes precedence over the trigger-time and config-time
                        // checks below. Such rows show AwaitingReindexing with status Queued.
                        if (queuedPropertyIds.Contains(propertyId))
                        {
                            localStatusType = LocalStatusType.AwaitingReindexing;
                            statusType = StatusType.Queued;
                        }
                        else if (DashboardData.LastTrainTriggerTime.TryGetValue(expectedModelId, out var lastTriggerTime))
                        {
                            // When the service reported no statuses at all and training was
                            // triggered under a minute ago, the row is shown as QueuedOrTraining
                            // with Queued. Otherwise it is ModelUnavailable with
                            // NotEnoughSamples.
                            localStatusType = retrievedStatuses.Count == 0 && (DateTime.UtcNow - lastTriggerTime).TotalMinutes < 1 ? LocalStatusType.QueuedOrTraining : LocalStatusType.ModelUnavailable;
                            // Keeps StatusType in step with the local state: Queued for
                            // QueuedOrTraining, NotEnoughSamples otherwise.
                            statusType = localStatusType == LocalStatusType.ModelUnavailable ? StatusType.NotEnoughSamples : StatusType.Queued;
                        }
                        else
                        {
                            // With no recorded training trigger, the last successful configuration
                            // update is used as the reference time instead. For example, if the
                            // service reported nothing and the config was applied 30 seconds ago,
                            // the row is QueuedOrTraining and Queued. At 2 minutes, it is
                            // ModelUnavailable and NotEnoughSamples.
                            var lastConfigUpdateTime = DashboardData.ConfigState.LastSuccessTime;
                            localStatusType = retrievedStatuses.Count == 0 && (DateTime.UtcNow - lastConfigUpdateTime).TotalMinutes < 1 ? LocalStatusType.QueuedOrTraining : LocalStatusType.ModelUnavailable;
                            statusType = localStatusType == LocalStatusType.ModelUnavailable ? StatusType.NotEnoughSamples : StatusType.Queued;
                        }

                        UpdatePropertyAndClassNames(propertyId, classId, ValueListId);

                        // A placeholder row with no documents and LastTrained at
                        // DateTime.MinValue. Zero-document NotEnoughSamples rows like this are the
                        // ones UpdateStatusesShownOnDashboard later collapses or drops.
                        var dashBoardStatus = new DashboardModelStatus
                        {
                            PropertyName = DashboardData.PropertyNameById[propertyId],
                            PropertyId = propertyId,

                            ClassName = DashboardData.ClassNameById[classId],
                            ClassId = classId,
                            ClassPropertyId = expectedModelId.ClassPropertyId,
                            LanguageId = expectedModelId.LanguageId,

                            LocalStatus = localStatusType,

                            LastTrained = DateTime.MinValue,
                            Status = statusType,
                            DocumentCount = 0
                        };
                        AddPatternInfo(dashBoardStatus, statusResponse);
                        displayStatuses.Add(dashBoardStatus);
                        expectedMissingModelIds.Add(dashBoardStatus.GetAsModelIdentifier());
                    }
                }
            }
            // Reached after the padding loop, whether it ran to the end or stopped at the limit.
            DashboardData.ModelStatuses = displayStatuses;
            DashboardData.ModelStatusWarning = statusDataTruncated;
        }
        /// <summary>
        /// Does nothing for properties with no candidate patterns. Otherwise it appends entries to
        /// the row's existing PatternStatuses for each configured pattern, so calling it twice on
        /// one row duplicates them.
        /// </summary>
        private void AddPatternInfo(DashboardModelStatus dashboardModelStatus, StatusResponse statusResponse)
        {
            if (configuredPatternsByPropertyId.TryGetValue(dashboardModelStatus.PropertyId, out var patterns))
            {
                var cid = dashboardModelStatus.ClassId;
                var lang = dashboardModelStatus.LanguageId;
                var cpid = dashboardModelStatus.ClassPropertyId;

                foreach (var configuredPattern in patterns)
                {
                    var matchingPatternStatuses = new List<PatternValidation>();
                    if (statusResponse.PatternStatuses?.Any() == true)
                    {
                        // A pattern status matches on pattern text, class and class property. The
                        // language must also be equal, unless the row itself is universal, in
                        // which case entries for every language match.
                        matchingPatternStatuses = statusResponse.PatternStatuses.Where(x => x.Pattern == configuredPattern && x.ClassId == cid && x.ClassPropertyId == cpid && (x.LanguageId == lang || lang == ModelIdentifier.UniversalLanguageId)).ToList();
                    }
                    // Covers a missing or empty pattern list and the case where nothing matched.
                    // For example, two configured patterns with no reported statuses give two
                    // NotValidated entries.
                    if (!matchingPatternStatuses.Any())
                    {
                        matchingPatternStatuses = new List<PatternValidation>() { new PatternValidation()
                        {
                        Pattern = configuredPattern,
                        ClassPropertyId = cpid,
                        ClassId = cid,
                        LanguageId = lang,
                        ValidationStatus = ValidationStatusType.NotValidated
                    }};
                    }
                    dashboardModelStatus.PatternStatuses.AddRange(matchingPatternStatuses);
                }
            }
        }

        /// <summary>
        /// Rebuilds the expected id under each reported language and returns true on the first one
        /// found among the reported ids. With an empty language set, it returns false.
        /// </summary>
        private bool OtherLanguageStatusesExist(HashSet<string> languageIds, CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier expectedModelId, HashSet<CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier> retrievedModelIds)
        {
            foreach (var language in languageIds)
            {
                var id = new CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier(
                    language,
                    expectedModelId.PropertyId,
                    expectedModelId.ClassId,
                    expectedModelId.ClassPropertyId);
                if (retrievedModelIds.Contains(id)) return true;
            }
            return false;
        }
        /// <summary>
        /// Lists every configured property, class and language combination that is not already in
        /// knownStatusIds.
        /// </summary>
        private HashSet<CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier> GetExpectedModelIdentifiers(HashSet<CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier> knownStatusIds)
        {
            var result = new HashSet<CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier>();
            // Returns an empty set when there is no client configuration.
            if (this.ClientConfiguration == null) return result;
            var vault = this.application.ApplicationContext.PermanentVault;

            // Language-specific models count as enabled when the default classifier configuration
            // leaves the setting unset or is absent.
            var createLanguageSpecificModelsDefault = this.ClientConfiguration.DefaultClassifierConfiguration?.CreateLanguageSpecificModels ?? true;
            // Worked out at most once, and only when a property needs it. It depends on the
            // default flag, not on a property's own override. So a property that turns
            // language-specific models on while the default is off still gets only the universal
            // language.
            var languagesRetrievedFromStatuses = new Lazy<IEnumerable<string>>(() =>
            {
                if (createLanguageSpecificModelsDefault && knownStatusIds.Count > 0)
                {
                    return knownStatusIds.Select(x => x.LanguageId).Distinct();
                }
                // With language-specific models off by default, or with no reported statuses, the
                // only candidate language is the universal one.
                return new List<string> { CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier.UniversalLanguageId };
            });

            foreach (var prop in this.ClientConfiguration.Properties)
            {
                var pid = prop.Id;
                var languagesToCheck = createLanguageSpecificModelsDefault;

                // A property's own CreateLanguageSpecificModels value, when set, overrides the
                // default for that property.
                if (prop.ClassifierConfiguration?.CreateLanguageSpecificModels.HasValue == true)
                {
                    languagesToCheck = prop.ClassifierConfiguration.CreateLanguageSpecificModels.Value;
                }

                IEnumerable<string> languages;
                if (languagesToCheck) // Languages retrieved from status entries
                {
                    languages = languagesRetrievedFromStatuses.Value;
                }
                else
                {
                    languages = new List<string> { CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier.UniversalLanguageId };
                }


                // Properties without class restrictions add no expected models.
                if (prop.ClassRestrictions != null)
                {
                    foreach (var cid in prop.ClassRestrictions)
                    {
                        foreach (var lang in languages)
                        {

                            // Every expected id uses the configured class property id.
                            var id = new CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier(lang, pid, cid, this.ClientConfiguration.ClassPropertyId);
                            if (knownStatusIds.Contains(id))
                            {
                                // If status is already known, we don't need to add it.
                                continue;
                            }
                            result.Add(id);
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Looks up each name only when it is not cached yet. Any exception in the lookup stores
        /// "ID = n" instead. That fallback is cached too, so a failed lookup is not retried while
        /// the entry remains.
        /// </summary>
        private void UpdatePropertyAndClassNames(int propertyId, int classId, int ValueListId)
        {
            var vault = this.application.ApplicationContext.PermanentVault;
            //Caches property names.
            if (!DashboardData.PropertyNameById.ContainsKey(propertyId))
            {
                string name;
                try
                {
                    name = vault.PropertyDefOperations.GetPropertyDef(propertyId).Name;
                }
                catch (Exception)
                {
                    name = $"ID = {propertyId}";
                }
                DashboardData.PropertyNameById[propertyId] = name;
            }

            //Caches class names
            if (!DashboardData.ClassNameById.ContainsKey(classId))
            {
                string valueName;
                try
                {
                    // Class names are read as items of the configured class value list, using the
                    // class id as the item id.
                    valueName = vault.ValueListItemOperations.GetValueListItemByID(ValueListId, classId).Name;
                }
                catch (Exception)
                {
                    valueName = $"ID = {classId}";
                }
                DashboardData.ClassNameById[classId] = valueName;
            }
        }
        /// <summary>
        /// Set only when retrieval succeeded and a status came back. Any other outcome clears the
        /// previous value to null.
        /// </summary>
        private void UpdateClassifierModelStatus(StatusResponse status)
        {
            DashboardData.ClassifierModelStatus = (status.ClassifierModelRetrievalStatus == ModelRetrievalStatus.Success && status.ClassifierModelStatus != null)
                ? new DashboardClassifierModelStatus(status.ClassifierModelStatus)
                : null;
        }
        private void UpdateStatusesShownOnDashboard()
        {
            // With no ModelStatuses yet, an empty list is shown.
            if (DashboardData.ModelStatuses is null)
            {
                DashboardData.DisplayStatuses = new List<DashboardModelStatus>();
                return;
            }

            DashboardData.DisplayStatuses = DashboardData.ModelStatuses
                .GroupBy(s => s.ClassId)
                .SelectMany(classGroup =>
                {
                    var classId = classGroup.Key;
                    // When every row of a class has zero documents and NotEnoughSamples, the class
                    // collapses to one universal-language row per property.
                    if (classGroup.All(x => x.DocumentCount == 0 && x.Status == StatusType.NotEnoughSamples))
                    {
                        return classGroup
                             .GroupBy(x => x.PropertyId)
                             .Select(x =>
                             {
                                 var first = x.First();
                                 var result = new DashboardModelStatus
                                 {
                                     PropertyId = first.PropertyId,
                                     PropertyName = first.PropertyName,
                                     ClassId = classId,
                                     ClassName = first.ClassName,
                                     LanguageId = ModelIdentifier.UniversalLanguageId,
                                     LocalStatus = LocalStatusType.ModelUnavailable,
                                     Status = StatusType.NotEnoughSamples,
                                     LastModified = x.Max(y => y.LastModified),
                                     LastTrained = x.Max(y => y.LastTrained),
                                     ClassPropertyId = first.ClassPropertyId
                                 };
                                 result.PatternStatuses.AddRange(first.PatternStatuses);
                                 return result;
                             });
                    }
                    else
                    {
                        // Otherwise a language group is kept only if at least one of its rows has
                        // documents or a status other than NotEnoughSamples. Language groups with no
                        // data are dropped.
                        return classGroup
                            .GroupBy(s => s.LanguageId)
                            .Where(grp => grp.Any(x => x.Status != StatusType.NotEnoughSamples || x.DocumentCount > 0))
                            .SelectMany(grp => grp);
                    }
                })
                .ToList();
        }
        /// <summary>
        /// Ranks statuses for the cap: by status priority ascending, then document count
        /// descending, then score descending, then queue position ascending, then newest
        /// LastModified first.
        /// </summary>
        private class StatusComparer : IComparer<CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelStatus>
        {
            public int Compare(CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelStatus x, CyviRel.ServerBackends.MetadataPredictor.Client.Model.ModelStatus y)
            {
                var xStatusPriority = GetStatusPriority(x.Status);
                var yStatusPriority = GetStatusPriority(y.Status);

                if (xStatusPriority != yStatusPriority)
                {
                    return xStatusPriority.CompareTo(yStatusPriority);
                }

                var xDocCount = x.DocumentCount;
                var yDocCount = y.DocumentCount;
                if (xDocCount != yDocCount)
                {
                    // The arguments are swapped so that higher document counts sort first.
                    return yDocCount.CompareTo(xDocCount);
                }

                // A Rule status ranks as if its score were 0.75, regardless of its F1Score.
                var xF0 = x.Status == StatusType.Rule ? 0.75 : x.F1Score;
                var yF0 = y.Status == StatusType.Rule ? 0.75 : y.F1Score;
                // Scores within 0.000001 of each other count as equal and fall through to queue
                // position. For example, a Rule row (0.75) ranks before a Success row with F1Score
                // 0.6 when both have the same priority and document count.
                if (Math.Abs(xF0 - yF0) > 0.000001)
                {
                    return yF0.CompareTo(xF0);
                }

                var xPosInQueue = x.PositionInQueue;
                var yPosInQueue = y.PositionInQueue;
                if (xPosInQueue != yPosInQueue)
                {
                    return xPosInQueue.CompareTo(yPosInQueue);
                }
                // The final tie-break puts the most recently modified status first.
                return y.LastModified.CompareTo(x.LastModified);
            }

            /// <summary>
            /// A lower number ranks earlier. Status values not listed get int.MaxValue and sort
            /// after all others.
            /// </summary>
            private int GetStatusPriority(CyviRel.ServerBackends.MetadataPredictor.Client.StatusType statusType)
            {
                switch (statusType)
                {
                    // Classified (rule) models have the top priority.
                    case StatusType.Rule: return 1;
                    case StatusType.Training: return 2; //Training before Trained
                    case StatusType.Queued: return 3; //Queued before Trained.
                    case StatusType.Success: return 4;
                    case StatusType.NotEnoughSamples: return 5;
                    case StatusType.Error: return 6;
                    default: return int.MaxValue;
                }
            }
        }
    }
}
