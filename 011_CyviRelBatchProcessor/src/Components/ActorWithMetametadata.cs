/*
 * Takes metadata suggestions from an intelligence service for one vault object, turns them into
 * property values with metadata, and either writes them to the object or queues them as a task.
 * Act times Rehearse, which filters the suggestions through an overridable scenario hook, maps
 * them with the shared mapping helper and keeps one value per property definition.
 * SetMetadataOrScheduleTask then drops values the object already carries, skips checked-out
 * objects and calls SetMetadata, which checks the object out, writes the values and checks it in
 * again or undoes the checkout. When that write yields no resulting version, the same values are
 * serialized into a directive and queued through the application. The cancellation token is
 * checked between the steps that touch the vault, and shared counters on the instance model are
 * changed under its lock object.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.BatchProcessor.Configuration.Interfaces;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.Helpers.Directives;
using CyviRel.BatchProcessor.Models;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using MFilesAPI;

namespace CyviRel.BatchProcessor.Components
{
    public class ActorWithMetametadata
    {
        /// <summary>
        /// Nullable, so every log call below uses the null-conditional operator and logging scopes
        /// may be null.
        /// </summary>
        private readonly ILogger? logger;
        protected IBatchProcessorApplication Application { get; }
        /// <summary>
        /// Holds the cached property definitions and class workflows used for mapping; the two
        /// setters at the end of the class swap these caches without rebuilding the helper.
        /// </summary>
        protected SuggestionMappingHelperWithMetadata suggestionMappingHelper;        
        public ActorWithMetametadata(IInstanceModel instanceModel, IBatchProcessorApplication application, Dictionary<int, MFilesAPI.PropertyDef> cachedPropertyDefs, Dictionary<int, int[]> cachedClassWorkflows)
        {
            this.logger = AIVaultAppFramework.Logging.InstanceLoggerFactory.CreateLogger<Actor>(instanceModel.InstanceId);
            this.Application = application;
            this.suggestionMappingHelper = new SuggestionMappingHelperWithMetadata(cachedPropertyDefs, cachedClassWorkflows);
        }

        public ObjectVersionAndPropertiesWithMetadata? Act(Vault vault, IInstanceModel instanceModel, CyviRel.Extensibility.IntelligenceServices.MetadataResult metadataresult, ObjectVersionAndProperties objectVersionAndProperties, string batchId, ILoggingContext parentLoggingContext)
        {
            // Without a configuration there is nothing to act on, so null is returned and no vault
            // call is made.
            if (instanceModel.ConfigCanBeNull == null)
            {
                return null;
            }
            var stopwatch = Stopwatch.StartNew();

            // Rehearse only computes the values to write; nothing on the object changes until
            // SetMetadataOrScheduleTask runs.
            var propertyValuesToSet = Rehearse(vault, instanceModel, metadataresult, objectVersionAndProperties, batchId, parentLoggingContext);
            stopwatch.Stop();
            if (instanceModel.ConfigCanBeNull.ShowMetricLogs)
            {
                Metric cMetric = new Metric() { Server = instanceModel.State.ServerGuid, MetricName = "Actor.Rehearse", ElapsedDuration = stopwatch.ElapsedMilliseconds };
                instanceModel.State.Metrics.AddMetric(cMetric);
            }

            var objectReference = new ObjectReference(objectVersionAndProperties.ObjVer.ObjID);

            // Only a non-empty staged set reaches the write path; otherwise null tells the caller
            // no new version was produced.
            if (propertyValuesToSet.Count > 0)
            {
                parentLoggingContext?.Info($"{propertyValuesToSet.Count} properties have been staged.");
                return SetMetadataOrScheduleTask(vault, instanceModel, objectVersionAndProperties, propertyValuesToSet, instanceModel.ConfigCanBeNull, parentLoggingContext);
            }

            parentLoggingContext?.Debug($"Skipping: 0 properties to stage.");
            return null;
        }

        /// <summary>
        /// Returns false when the run is cancelled before checkout or when setting or check-in
        /// fails, and true otherwise, including when there is no configuration or nothing to write.
        /// The out value is non-null only when the property write and the check-in both succeeded.
        /// </summary>
        public bool SetMetadata(Vault vault, IInstanceModel instanceModel, ObjVer objVer, List<PropertyValueWithMetadata> changedPropertyValues, bool overwriteExistingValues, ILoggingContext? parentLoggingContext, out ObjectVersionAndPropertiesWithMetadata? ovap)
        {
            ovap = null;
            if (instanceModel.ConfigCanBeNull == null)
            {
                return true;
            }
            using (var setMetadataLogScope = logger?.BeginLoggingContext(parentLoggingContext, $"[{nameof(SetMetadata)}]"))
            {
                bool exceptionOccurredDuringSetMetadata = false;
                var changedPropertyValuesVaultArray = new MFilesAPI.PropertyValueWithMetadataArrayClass();
                foreach (var changedPropertyValue in changedPropertyValues)
                {
                    // Index -1 appends, so the array keeps the order of the incoming list.
                    changedPropertyValuesVaultArray.Add(-1, changedPropertyValue);
                }

                if (changedPropertyValuesVaultArray.Count == 0)
                {
                    setMetadataLogScope?.Debug($"No properties to update, skipping");
                    return true;
                }

                setMetadataLogScope?.Debug($"{changedPropertyValuesVaultArray.Count} properties to update.");

                var allowPartialUpdates = instanceModel.ConfigCanBeNull.AllowIncompleteMetadata;

                MFilesAPI.ObjVer? checkedOutObjVer = null;
                try
                {
                    // Checked before the checkout so that a cancelled run leaves no object checked
                    // out.
                    if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        return false;
                    }

                    checkedOutObjVer = vault.ObjectOperations.CheckOut(objVer.ObjID).ObjVer;
                    setMetadataLogScope?.Trace($"Check out complete.");

                    // The configured overwrite flag chooses between replacing the whole property
                    // set and writing only the given properties.
                    if (overwriteExistingValues)
                    {
                        ovap = SetAllProperties(vault, checkedOutObjVer, changedPropertyValuesVaultArray, instanceModel, setMetadataLogScope);
                    }
                    else
                    {
                        ovap = SetProperties(vault, checkedOutObjVer, changedPropertyValuesVaultArray, instanceModel, setMetadataLogScope);
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception exc)
                {
                    exceptionOccurredDuringSetMetadata = true;
                    instanceModel.AddError(objVer.ObjID, exc);
                    setMetadataLogScope?.Error(exc, $"Failed to set metadata for {objVer.ObjID}");

                    // Returning here still runs the finally block, which undoes the checkout
                    // because the failure flag is already set.
                    return false;
                }
                finally
                {
                    // Every successful checkout is resolved here: checked in after a good write,
                    // undone after a failed one. A null checkout means the failure happened before
                    // or during the checkout itself, so there is nothing to release.
                    if (checkedOutObjVer != null)
                    {
                        try
                        {
                            if (exceptionOccurredDuringSetMetadata)
                            {
                                vault.ObjectOperations.UndoCheckout(checkedOutObjVer);
                                setMetadataLogScope?.Debug($"Undo checkout complete.");
                            }
                            else
                            {
                                // Passes the version returned by the write when there is one,
                                // otherwise the checked-out version.
                                CheckIn(vault, ovap?.ObjVer, checkedOutObjVer);
                                setMetadataLogScope?.Debug($"Check in complete.");
                            }
                        }
                        catch (Exception e)
                        {
                            var step = exceptionOccurredDuringSetMetadata ? "undo checkout" : "check in";
                            setMetadataLogScope?.Error(e, $"Failed to {step} for {checkedOutObjVer.ObjID}.");

                            // A failed check-in is turned into a failure: the result is cleared
                            // and the checkout undone, so the code after this block returns false.
                            // For example, a successful write followed by a failing check-in gives
                            // ovap null and a false result.
                            if (!exceptionOccurredDuringSetMetadata)
                            {
                                ovap = null;
                                exceptionOccurredDuringSetMetadata = true;
                                try
                                {
                                    vault.ObjectOperations.UndoCheckout(checkedOutObjVer);
                                    setMetadataLogScope?.Debug($"Fallback undo checkout complete.");
                                }
                                catch (Exception undoChkExc)
                                {
                                    var destObjId = checkedOutObjVer.ObjID;
                                    setMetadataLogScope?.Error(undoChkExc, $"Undo checkout also failed for {destObjId}.");
                                }
                            }
                        }
                    }
                }

                try
                {
                    // Reached after a failed check-in, whose checkout was undone; the catch path
                    // already returned.
                    if (exceptionOccurredDuringSetMetadata)
                    {
                        return false;
                    }
                    // Only a completed write with a check-in reaches the count log below; it runs
                    // under the instance lock shared with the other processors.
                    if (ovap != null)
                    {
                        if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                        {
                            return false;
                        }
                        lock (instanceModel.LockObject)
                        {
                            if (setMetadataLogScope != null)
                            {
                                setMetadataLogScope.Info($"{changedPropertyValuesVaultArray.Count} properties were changed.");
                            }
                            if (changedPropertyValuesVaultArray.Count > 0)
                            {
                                var scenarioState = instanceModel.State.ScenarioState;
                            }
                        }
                    }
                }
                catch (ThreadAbortException) { }
            }

            return true;
        }

        /// <summary>
        /// Prefers the version returned by the property write and falls back to the checked-out
        /// version; does nothing when both are null. Virtual so a derived actor can change how
        /// check-in happens.
        /// </summary>
        protected virtual void CheckIn(Vault vault, ObjVer? objVer, MFilesAPI.ObjVer? checkedOutObjVer)
        {
            if (objVer != null)
            {
                vault.ObjectOperations.CheckIn(objVer);
            }
            else if (checkedOutObjVer != null)
            {
                vault.ObjectOperations.CheckIn(checkedOutObjVer);
            }
        }

        /// <summary>
        /// Writes the given array as the object's complete property set on the checked-out version.
        /// Returns null if cancellation is requested before the vault write.
        /// </summary>
        public virtual ObjectVersionAndPropertiesWithMetadata? SetAllProperties(Vault vault, ObjVer checkedOutObjVer, PropertyValueWithMetadataArray propertyValues, IInstanceModel instanceModel, ILoggingContext? loggingContext)
        {
            loggingContext?.Trace($"Overwrite enabled, updating all properties.");

            if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
            {
                return null;
            }

            // The array is passed by reference, so the helper may replace it with one that also
            // carries a workflow value; the write below uses whatever array it leaves.
            WorkflowHelper.AddWorkflowPropertyWithMetadataIfNecessary(vault, checkedOutObjVer, loggingContext!, ref propertyValues);

            // Checked again because the workflow helper also reads from the vault and may take
            // time.
            if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
            {
                return null;
            }

            bool allowPartialUpdates = instanceModel.ConfigCanBeNull!.AllowIncompleteMetadata;
            
            var result = vault.ObjectPropertyOperations.SetAllPropertiesWithMetadata(
                checkedOutObjVer,
                true,
                allowPartialUpdates,
                propertyValues);
            loggingContext?.Trace($"SetAllPropertiesWithMetadata attempt complete.");

            return result;
        }

        /// <summary>
        /// Same steps as SetAllProperties, but only the given properties are written and the others
        /// on the object stay as they are.
        /// </summary>
        public virtual ObjectVersionAndPropertiesWithMetadata? SetProperties(Vault vault, ObjVer checkedOutObjVer, PropertyValueWithMetadataArray propertyValues, IInstanceModel instanceModel, ILoggingContext? loggingContext)
        {
            loggingContext?.Debug($"Setting new properties only.");

            if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
            {
                return null;
            }

            WorkflowHelper.AddWorkflowPropertyWithMetadataIfNecessary(vault, checkedOutObjVer, loggingContext!, ref propertyValues);

            if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
            {
                return null;
            }

            bool allowPartialUpdates = instanceModel.ConfigCanBeNull!.AllowIncompleteMetadata;
            
            var result = vault.ObjectPropertyOperations.SetPropertiesWithMetadata(
                checkedOutObjVer,
                true,
                allowPartialUpdates,
                propertyValues);
            loggingContext?.Debug($"SetPropertiesWithMetadata attempt complete.");

            return result;
        }

        /// <summary>
        /// Produces the values that would be written, without touching the object. When the mapping
        /// yields several values for the same property definition, only the first is kept; for
        /// example, two mapped values for property 1020 leave one value for 1020 in the result.
        /// </summary>
        public PropertyValueWithMetadataArray Rehearse(Vault vault, IInstanceModel instanceModel, CyviRel.Extensibility.IntelligenceServices.MetadataResult metadataresult, ObjectVersionAndProperties objectVersionAndProperties, string batchId, ILoggingContext? parentLoggingContext)
        {
            var propertyValuesToReturn = new MFilesAPI.PropertyValueWithMetadataArrayClass();

            using (var propertyMappingLogScope = logger?.BeginLoggingContext(parentLoggingContext, $"[{nameof(Rehearse)}]"))
            {
                var mappedPropertyValues = GetPropertyValuesToUpdate(
                    vault,
                    instanceModel,
                    objectVersionAndProperties,
                    metadataresult,
                    batchId,
                    parentLoggingContext);

                var propertyValuesToReturnClass = new MFilesAPI.PropertyValueWithMetadataArrayClass();
                var seenPropertyDefIds = new HashSet<int>();

                foreach (MFilesAPI.PropertyValueWithMetadata propertyValueToReturn in mappedPropertyValues)
                {
                    // HashSet.Add returns false for an ID already seen, so later duplicates are
                    // dropped while the mapping order is kept.
                    if (seenPropertyDefIds.Add(propertyValueToReturn.PropertyDef))
                    {
                        propertyValuesToReturnClass.Add(-1, propertyValueToReturn);
                    }
                }

                return propertyValuesToReturnClass;
            }
        }

        /// <summary>
        /// Serializes the changed values and the object's version identity into a directive and
        /// hands it to the application's concurrent queue for another processor to apply.
        /// </summary>
        protected void AddToTaskQueue(IInstanceModel instanceModel, ObjectVersionAndProperties ovap, List<MFilesAPI.PropertyValueWithMetadata>? changedPropertyValues, string instanceId, ILoggingContext? parentLoggingContext)
        {
            if (instanceModel.ConfigCanBeNull == null)
            {
                return;
            }
            // The queued-operation counter lives on the common state type, so the state is cast to
            // reach it.
            CommonInstanceState commonState = instanceModel.State as CommonInstanceState;

            List<DirectiveHelper.PropertyValueWithMetadataJA> serializedPropertyValues = new List<DirectiveHelper.PropertyValueWithMetadataJA>();

            if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
            {
                return;
            }

            // Each value is turned into a serializable form so the directive can leave this
            // process and be rebuilt later.
            foreach (var propVal in changedPropertyValues)
            {
                serializedPropertyValues.Add(new DirectiveHelper.PropertyValueWithMetadataJA().Serialize(propVal));
            }
            // Copies each part of the object version, including external repository IDs and
            // version sort keys, so the receiver can rebuild the exact version rather than only
            // the object ID.
            var taskJA = new SetMetadataWithMetametadataDirective
            {
                ObjVerString = MFUtils.ObjVerString(ovap.ObjVer),
                ExternalRepositoryName = ovap.ObjVer.ExternalRepositoryName,
                ExternalRepositoryObjectId = ovap.ObjVer.ExternalRepositoryObjectID,
                VersionExExternalRepositoryVersionId = ovap.ObjVer.VersionEx.ExternalRepositoryVersionID,
                VersionExExternalRepositoryVersionSortKey = ovap.ObjVer.VersionEx.ExternalRepositoryVersionSortKey,
                VersionExExternalRepositoryVersionSortKeyAsString = ovap.ObjVer.VersionEx.ExternalRepositoryVersionSortKeyAsString,
                VersionExType = (int)ovap.ObjVer.VersionEx.Type,
                VersionExVersion = ovap.ObjVer.VersionEx.Version,
                IsPromotion = !ovap.ObjVer.ObjID.IsManaged(),
                ChangedPropertyValues = serializedPropertyValues,
                IsOverwrite = instanceModel.ConfigCanBeNull.OverwriteValues,
                InstanceId = instanceId
            };

            //When there is no thread.
            if (!instanceModel.AreConcurrentProcessorsRegistered)
            {
                return;
            }
            this.Application.QueueSetMetadataWithMetametadata(instanceModel.ConcurrentQueueId, taskJA);
            lock (instanceModel.LockObject)
            {
                // Increased under the instance lock because several workers can queue for the same
                // instance at once.
                commonState.TotalQueuedOperations++;
            }
            parentLoggingContext?.Info($"Queued metdata update task.");
        }
	
        /// <summary>
        /// Writes the staged values directly when possible and returns the new version; returns
        /// null after queueing, after an error, for a checked-out object, on cancellation, or when
        /// nothing differs from the object.
        /// </summary>
        protected ObjectVersionAndPropertiesWithMetadata? SetMetadataOrScheduleTask(Vault vault, IInstanceModel instanceModel, ObjectVersionAndProperties ovap, PropertyValueWithMetadataArray newPropertyValues, CyviRel.BatchProcessor.Configuration.Interfaces.IBatchConfiguration config, ILoggingContext? parentLoggingContext)
        {
            var onlyAdd = config.OverwriteValues;
            var existingObjectValues = ovap.Properties;
            var propertiesWithMetadata = new List<PropertyValueWithMetadata>();
            foreach (PropertyValueWithMetadata pvm in newPropertyValues)
            {
                propertiesWithMetadata.Add(pvm);
            }

            // The filtering helper compares the new values with the object's current properties
            // and returns only those still to be set.
            var filtered = SuggestionFilteringHelper.GetPropertyValuesWithMetadataToSet(propertiesWithMetadata, existingObjectValues, onlyAdd, out long processedThreshold, out long processedMatch);

            var propertyValues = new List<PropertyValueWithMetadata>();
            foreach (PropertyValueWithMetadata pvm in filtered)
            {
                propertyValues.Add(pvm);
            }

            // An empty filtered set means every suggestion is already on the object, handled by
            // the log message at the end.
            if (propertyValues.Any())
            {
                try
                {
                    if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        return null;
                    }

                    // An object that is already checked out is only logged and skipped, and no
                    // task is queued for it.
                    if (vault.ObjectOperations.IsObjectCheckedOut(ovap.ObjVer.ObjID, true))
                    {
                        // NUL characters from the JSON form of the object ID are replaced with
                        // spaces so they do not end up inside the log text.
                        var msg = $"Found a object which is in checked out state. (Object: {ovap.ObjVer.ObjID.ToJSON().Replace('\0', ' ')}). Metadata values can not be set for an object in this state.";
                        parentLoggingContext?.Info($"{msg}");
                    }
                    else
                    {
                        var stopwatch = Stopwatch.StartNew();

                        if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                        {
                            return null;
                        }

                        var ovap1 = SetMetadata(vault, instanceModel, ovap.ObjVer, propertyValues, instanceModel.ConfigCanBeNull.OverwriteValues, parentLoggingContext, out ObjectVersionAndPropertiesWithMetadata? setMetadataResultOvap);

                        stopwatch.Stop();
                        if (instanceModel.ConfigCanBeNull.ShowMetricLogs)
                        {
                            Metric cMetric = new Metric() { Server = instanceModel.State.ServerGuid, MetricName = "Actor.SetMetadataOrScheduleTask", ElapsedDuration = stopwatch.ElapsedMilliseconds };
                            instanceModel.State.Metrics.AddMetric(cMetric);
                        }

                        // A returned version means the write and check-in succeeded, so no task is
                        // needed.
                        if (setMetadataResultOvap != null)
                        {
                            return setMetadataResultOvap;
                        }

                        parentLoggingContext?.Info($"Sending metadata update task - {propertyValues.Count} properties to change.");
                        // Reached when SetMetadata gave no version, for example after a failed
                        // write; the same filtered values are then queued for another try.
                        AddToTaskQueue(instanceModel, ovap, propertyValues, instanceModel.State.Namespace, parentLoggingContext);
                    }
                }
                catch (ThreadAbortException) { }
                catch (Exception exc)
                {
                    // Errors are recorded against the object on the instance model rather than
                    // thrown, so the caller goes on with the next object.
                    instanceModel.AddError(ovap.ObjVer.ObjID, exc);
                }
                return null;
            }

	        parentLoggingContext?.Info($"No changes to apply - suggestions are already on metadata card.");
            return null;
        }
        
        private MFilesAPI.PropertyValueWithMetadataArray GetPropertyValuesToUpdate(
            Vault vault,
            IInstanceModel instanceModel,
            ObjectVersionAndProperties objectVersionAndProperties,
            CyviRel.Extensibility.IntelligenceServices.MetadataResult metadataresult,
            string batchId,
            ILoggingContext? parentLoggingContext)
        {
            MFilesAPI.PropertyValueWithMetadataArray result = new MFilesAPI.PropertyValueWithMetadataArrayClass();
            // Without suggestions the mapping step is skipped and an empty array comes back, which
            // Act treats as nothing to stage.
            if (metadataresult.Suggestions.Count > 0)
            {
                result = GetPropertyValuesForBatchAction(
                    vault,
                    instanceModel,
                    objectVersionAndProperties,
                    metadataresult,
                    instanceModel.ConfigCanBeNull,
                    batchId,
                    parentLoggingContext);
            }
            return result;
        }

        private MFilesAPI.PropertyValueWithMetadataArray GetPropertyValuesForBatchAction(
            Vault vault,
            IInstanceModel instanceModel,
            ObjectVersionAndProperties objectVersionAndPropertiesBeforeUpdate,
            CyviRel.Extensibility.IntelligenceServices.MetadataResult metadataResult,
            IBatchConfiguration config,
            string batchId,
            ILoggingContext? parentLoggingContext)
        {
             MFilesAPI.PropertyValueWithMetadataArray mappedPropertyValues = new MFilesAPI.PropertyValueWithMetadataArrayClass();

            // Suggestions pass through the scenario filter before mapping, so an override can drop
            // suggestions before any property values are built.
            CyviRel.Extensibility.IntelligenceServices.MetadataResult filteredResult = FilterSuggestionsByScenario(
                vault,
                metadataResult,
                objectVersionAndPropertiesBeforeUpdate,
                config);

            // The object ID is passed to the mapper along with the batch ID and application
            // context; the mapper uses the cached property definitions and class workflows set on
            // the helper.
            mappedPropertyValues = suggestionMappingHelper.MapPropertyValuesWithMetadata(
                filteredResult,
                this.Application.ApplicationContext,
                batchId,
                parentLoggingContext,
                objectVersionAndPropertiesBeforeUpdate.ObjVer.ObjID);

            parentLoggingContext?.Info($"{mappedPropertyValues.Count} properties have been mapped.");
            return mappedPropertyValues;
        }

        /// <summary>
        /// Returns the suggestions unchanged here; virtual so a derived actor can filter by
        /// scenario using the vault, the object's current properties and the configuration.
        /// </summary>
        protected virtual CyviRel.Extensibility.IntelligenceServices.MetadataResult FilterSuggestionsByScenario(
            Vault vault,
            CyviRel.Extensibility.IntelligenceServices.MetadataResult metadataResult,
            ObjectVersionAndProperties ovaps,
            CyviRel.BatchProcessor.Configuration.Interfaces.IBatchConfiguration config)
        {
            return metadataResult;
        }

        /// <summary>
        /// Replaces the helper's class workflow cache, so mappings made after this call use the new
        /// dictionary.
        /// </summary>
        public void SetCachedClassWorkflowsWithState(Dictionary<int, int[]> cachedClassWorkflowsWithState)
        {
            this.suggestionMappingHelper.CachedClassWorkflows = cachedClassWorkflowsWithState;
        }

        /// <summary>
        /// Replaces the helper's property definition cache for later mappings in the same way.
        /// </summary>
        public void SetCachedPropertyDefs(Dictionary<int, MFilesAPI.PropertyDef> cachedPropertyDefs)
        {
            this.suggestionMappingHelper.CachedPropertyDefs = cachedPropertyDefs;
        }
    }
}
