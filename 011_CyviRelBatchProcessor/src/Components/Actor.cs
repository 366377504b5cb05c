/*
 * Applies suggested metadata to vault objects. Act times a Rehearse step that maps the result's
 * suggestions into property values and keeps one value per property definition.
 * SetMetadataOrScheduleTask then filters those values against the object's current properties and
 * either writes them directly or queues a set-metadata directive. A direct write goes through
 * SetMetadata, which checks the object out, calls SetAllProperties or SetProperties depending on
 * the overwrite flag, and then checks in, or undoes the checkout on failure. The instance model is
 * the shared state throughout: its configuration drives overwrite, partial success and metric
 * logging, its cancellation token is polled between steps, and its lock guards state that several
 * threads touch.
 */
using System;
using System.Collections.Generic;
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
using SolviVio.Configuration.Logging;
using MFilesAPI;
using static CyviRel.BatchProcessor.Helpers.DirectiveHelper;
using Logger = SolviVio.Configuration.Logging.ILogger;

namespace CyviRel.BatchProcessor.Components
{
    /// <summary>
    /// The virtual members SetMetadata, SetAllProperties, SetProperties, CheckIn and
    /// FilterSuggestionsByScenario let derived classes change how values are written and which
    /// suggestions are considered.
    /// </summary>
    public class Actor
    {
        #region Instance Variables

        /// <summary>
        /// Created for one instance id, so the logging contexts opened in SetMetadata and Rehearse
        /// belong to that instance; every use goes through ?., so a null logger only suppresses
        /// logging.
        /// </summary>
        protected readonly Logger logger;
        
        /// <summary>
        /// Holds the property definition and class workflow caches used for mapping; the two
        /// setters at the end swap those caches on this same helper rather than creating a new one.
        /// </summary>
        protected SuggestionMappingHelper suggestionMappingHelper;
        
        #endregion

        #region Properties
        
        /// <summary>
        /// Supplies the application context passed to the mapper and the queue that AddToTaskQueue
        /// posts directives to.
        /// </summary>
        protected IBatchProcessorApplication Application { get; }
        
        #endregion

        #region Constructors

        /// <summary>
        /// The caches are handed straight to the mapping helper; the instance model is used here
        /// only for its id when creating the logger.
        /// </summary>
        public Actor(
            IInstanceModel instanceModel,
            IBatchProcessorApplication application,
            Dictionary<int, PropertyDef> cachedPropertyDefs,
            Dictionary<int, int[]> cachedClassWorkflows)
        {
            this.logger = CyviRel.AIVaultAppFramework.Logging.InstanceLoggerFactory.CreateLogger<Actor>(instanceModel.InstanceId);
            Application = application;
            suggestionMappingHelper = new SuggestionMappingHelper(cachedPropertyDefs, cachedClassWorkflows);
        }

        #endregion

        /// <summary>
        /// Returns the new object version when values were written directly, and null in every
        /// other case: no configuration, nothing staged, values queued instead, object already
        /// checked out, cancellation or failure.
        /// </summary>
        public ObjectVersionAndProperties Act(
            Vault vault,
            IInstanceModel instanceModel,
            MetadataResult metadataresult,
            ObjectVersionAndProperties objectVersionAndProperties,
            ILoggingContext parentLoggingContext)
        {
            var config = instanceModel.ConfigCanBeNull;

            if (config == null)
            {
                return null;
            }

            // Only the Rehearse step is timed here; the write is timed separately inside
            // SetMetadataOrScheduleTask, so the two metrics do not overlap.
            var rehearseTimer = Stopwatch.StartNew();
            var propertyValuesToSet = Rehearse(vault, instanceModel, metadataresult, objectVersionAndProperties, parentLoggingContext);
            rehearseTimer.Stop();
            // A metric is added only when ShowMetricLogs is on, and it records elapsed
            // milliseconds against the server GUID.
            if (config.ShowMetricLogs)
            {
                var actorRehearseMetric = new Models.Metric
                {
                    Server = instanceModel.State.ServerGuid,
                    MetricName = "Actor.Rehearse",
                    ElapsedDuration = rehearseTimer.ElapsedMilliseconds
                };
                instanceModel.State.Metrics.AddMetric(actorRehearseMetric);
            }

            var ovRef = new ObjectReference(objectVersionAndProperties.ObjVer.ObjID);

            // The count is taken after deduplication, so three suggestions of which two target the
            // same property definition stage 2 values.
            if (propertyValuesToSet.Count > 0)
            {
                parentLoggingContext?.Info($"{propertyValuesToSet.Count} properties have been staged.");
                
                // SetMetadataOrScheduleTask can still drop values that already match the object,
                // so a positive count here does not guarantee a write.
                return SetMetadataOrScheduleTask(vault, instanceModel, objectVersionAndProperties, propertyValuesToSet, instanceModel.ConfigCanBeNull, parentLoggingContext);
            }
            else
            {
                parentLoggingContext?.Debug($"Skipping: 0 properties to stage.");
            }
            
            return null;
        }

        /// <summary>
        /// Promotes an object of an external repository to a managed object by writing the given
        /// values to it (all values overwritten); false when the values could not be written.
        /// </summary>
        public virtual bool PromoteWithMetadata(
            Vault vault,
            IInstanceModel instanceModel,
            ObjVer objVer,
            List<PropertyValue> changedPropertyValues,
            out ObjectVersionAndProperties ovap)
        {
            // Forcing overwrite to true routes the write through SetAllProperties and
            // SetAllPropertiesEx, and no parent logging context is passed.
            return SetMetadata(vault, instanceModel, objVer, changedPropertyValues, true, null, out ovap);
        }

        /// <summary>
        /// Returns true when there is no configuration or nothing to write, when the write and
        /// check-in succeed, or when SetAllProperties or SetProperties returns no version. Returns
        /// false when cancellation is seen before checkout or after the write, when setting
        /// properties throws, or when check-in fails. ovap receives the version the write produced
        /// and is reset to null if check-in fails.
        /// </summary>
        public virtual bool SetMetadata(
            Vault vault,
            IInstanceModel instanceModel,
            ObjVer objVer,
            List<PropertyValue> changedPropertyValues,
            bool overwriteExistingValues,
            ILoggingContext parentLoggingContext,
            out ObjectVersionAndProperties ovap)
        {
            // Give deriving classes some opportunity to override this method.
            ovap = null;

            var config = instanceModel.ConfigCanBeNull;

            if (config == null)
            {
                return true;
            }

            using (var loggingContext = logger?.BeginLoggingContext(parentLoggingContext, $"[SetMetadata]"))
            {
                var setPropFailed = false;

                // Add with index -1 appends, so the values keep the list's order; an empty list
                // returns true before any checkout happens.
                PropertyValues propertyValues = new PropertyValuesClass();
                foreach (PropertyValue pv in changedPropertyValues)
                {
                    propertyValues.Add(-1, pv);
                }

                if (propertyValues.Count == 0)
                {
                    loggingContext?.Debug($"No properties to update, skipping");
                    return true;
                }
                else
                {
                    loggingContext?.Debug($"{propertyValues.Count} properties to update.");
                }

                // Stays null until CheckOut succeeds, which is how the finally block knows whether
                // there is a checkout to release.
                ObjVer checkedOutObjVer = null;

                try
                {
                    // A cancellation here returns false with nothing to release, because
                    // checkedOutObjVer is still null when finally runs.
                    if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        return false;
                    }

                    // CheckOut returns the checked-out version, and that version is what the write
                    // and the later check-in or undo act on.
                    var checkedOutObjVersion = vault.ObjectOperations.CheckOut(objVer.ObjID);
                    checkedOutObjVer = checkedOutObjVersion.ObjVer;
                    loggingContext?.Trace($"Check out complete.");

                    if (overwriteExistingValues)
                    {
                        ovap = SetAllProperties(
                            vault,
                            checkedOutObjVer,
                            propertyValues,
                            instanceModel,
                            loggingContext);
                    }
                    else
                    {
                        ovap = SetProperties(
                            vault,
                            checkedOutObjVer,
                            propertyValues,
                            instanceModel,
                            loggingContext);
                    }
                }
                catch (ThreadAbortException)
                {
                    // Swallow this error - it may have been us that inadvertantly caused it.
                }
                catch (Exception e)
                {
                    // The return below still runs finally first; there setPropFailed selects undo
                    // checkout instead of check-in, so the changes made on this checkout are
                    // discarded.
                    setPropFailed = true;
                    instanceModel.AddError(objVer.ObjID, e);
                    loggingContext?.Error(e, $"Failed to set metadata for {objVer.ObjID}");
                    return false;
                }
                finally
                {
                    // On success, including a write that returned null after cancellation, the
                    // checkout is checked in; on failure it is undone.
                    if (checkedOutObjVer != null)
                    {
                        try // We have to catch any additional exceptions so the original exception isn't overwritten and the user knows that something is wrong before returning.
                        {
                            if (setPropFailed)
                            {
                                vault.ObjectOperations.UndoCheckout(checkedOutObjVer);
                                loggingContext?.Debug($"Undo checkout complete.");
                            }
                            else
                            {
                                // CheckIn prefers ovap's version over the checked-out one, since
                                // the write returns the version it produced.
                                CheckIn(vault, ovap, checkedOutObjVer);
                                loggingContext?.Debug($"Check in complete.");
                            }
                        }
                        catch (Exception exc)
                        {
                            // If check-in throws, the outcome becomes a failure: ovap is cleared
                            // and the checkout is undone as a fallback, so the code after finally
                            // returns false. A failing fallback undo is only logged.
                            var action = setPropFailed ? "undo checkout" : "check in";
                            loggingContext?.Error(exc, $"Failed to {action} for {checkedOutObjVer.ObjID}.");

                            // When undo checkout was the step that failed, nothing further is
                            // tried; the catch block has already returned false.
                            if (!setPropFailed)
                            {
                                ovap = null;
                                setPropFailed = true;
                                try
                                {
                                    vault.ObjectOperations.UndoCheckout(checkedOutObjVer);
                                    loggingContext?.Debug($"Fallback undo checkout complete.");
                                }
                                catch (Exception e)
                                {
                                    var objId = checkedOutObjVer.ObjID;
                                    loggingContext?.Error(e, $"Undo checkout also failed for {objId}.");
                                }
                            }
                        }
                    }
                }
                    
                // Moved OUTSIDE finally here as there's a leadng `return` statement back in the method that skips this.
                // Also, the code in the finally doesn't directly reference this if so it's safe to separate this code outside of the finally.
                // Neither the finally nor here should THROW exceptions, so it shouldn't be an issue that this is outside now.
                try
                {
                    // Reached after a failed check-in, whose checkout was undone; the catch block
                    // has already returned false on a failed set.
                    if (setPropFailed)
                    {
                        return false;
                    }
                    
                
                    // A race condition can sometimes occur between threads causing differences in the processed count of objects
                    // AND the count of properties changed, where it's possible to see the number of properties increment itself as one objects
                    // metadata is processed by several for some unknown reason.
                    // The lock here prevents that, though it does slow the overall processing by increasing the contention
                    // on this one single instance of the InstanceModel object.
                    if (ovap != null)
                    {
                        // Even after a successful check-in, a cancellation requested at this point
                        // makes the method return false while ovap still holds the checked-in
                        // version.
                        if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                        {
                            return false;
                        }
                        
                        lock(instanceModel.LockObject)
                        {
                            loggingContext?.Info($"{propertyValues.Count} properties were changed.");
                            if (propertyValues.Count > 0)
                            {
                                _ = instanceModel.State.ScenarioState;
                            }
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    // Swallow this error - it may have been us that inadvertantly caused it.
                    // The user swallows cancellation exceptions in the outer block as well, 
                    // so it doesn't need to do so here.
                }
            }
            
            // Reached after a successful write, or when the write returned null: nothing was
            // changed, but the checkout was still checked in.
            return true;
        }

        /// <summary>
        /// Checks in at most one version: ovap's when present, otherwise the checked-out one; when
        /// both are null nothing happens. It is virtual, so derived classes can replace it.
        /// </summary>
        protected virtual void CheckIn(Vault vault, ObjectVersionAndProperties ovap, ObjVer checkedOutObjVer)
        {
            if (ovap != null)
            {
                vault.ObjectOperations.CheckIn(ovap.ObjVer);
            }
            else if (checkedOutObjVer != null)
            {
                vault.ObjectOperations.CheckIn(checkedOutObjVer);
            }
        }

        /// <summary>
        /// Returning null on cancellation is not treated as an error: SetMetadata then checks in
        /// the unmodified checkout and reports true. The configuration is read without a null
        /// check, relying on SetMetadata having already returned when it is null.
        /// </summary>
        public virtual ObjectVersionAndProperties SetAllProperties(
            Vault vault, 
            ObjVer checkedOutObjVer, 
            PropertyValues propertyValues, 
            IInstanceModel instanceModel,
            ILoggingContext loggingContext)
        {
            loggingContext?.Trace($"Overwrite enabled, updating all properties.");
            
            if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
            {
                return null;
            }
            
            // The workflow helper receives the collection by ref and may replace it, so the call
            // below sends whatever it leaves, possibly with a workflow property added.
            WorkflowHelper.AddWorkflowPropertyIfNecessary(vault, checkedOutObjVer, loggingContext, ref propertyValues);
            
            if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
            {
                return null;
            }
            // The configuration's AllowIncompleteMetadata setting is passed to the API call
            // alongside the checked-out version and the values.
            var partialSuccessAllowed = instanceModel.ConfigCanBeNull.AllowIncompleteMetadata;
            var ovProperties = vault.ObjectPropertyOperations.SetAllPropertiesEx(checkedOutObjVer, true, partialSuccessAllowed, propertyValues);
            loggingContext?.Trace($"SetAllPropertiesEx attempt complete.");
            return ovProperties;
        }

        /// <summary>
        /// Follows the same cancellation and workflow steps as SetAllProperties, but
        /// SetPropertiesEx sets only the given values; a null return on cancellation likewise leads
        /// SetMetadata to check in without changes.
        /// </summary>
        public virtual ObjectVersionAndProperties SetProperties(
            Vault vault, 
            ObjVer checkedOutObjVer, 
            PropertyValues propertyValues, 
            IInstanceModel instanceModel,
            ILoggingContext loggingContext)
        {
            loggingContext?.Debug($"Setting new properties only.");
            
            if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
            {
                return null;
            }
                        
            // Add Workflow if the ObjectType is set & required.
            WorkflowHelper.AddWorkflowPropertyIfNecessary(vault, checkedOutObjVer, loggingContext, ref propertyValues);
            
            if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
            {
                return null;
            }
            
            var partialSuccessAllowed = instanceModel.ConfigCanBeNull.AllowIncompleteMetadata;
            var ovProperties = vault.ObjectPropertyOperations.SetPropertiesEx(
                checkedOutObjVer, 
                propertyValues, 
                partialSuccessAllowed);
            loggingContext?.Debug($"SetPropertiesEx attempt complete.");
            return ovProperties;
        }
        
        
        /// <summary>
        /// Computes the values without checking out or writing the object. Suggestions are mapped
        /// by GetPropertyValuesToUpdate, and only the first value for each property definition is
        /// kept. For example, mapped values for definitions 100, 1025 and 100 give two entries: 100
        /// with its first value, and 1025. No suggestions yield an empty collection, which makes
        /// Act skip the write.
        /// </summary>
        public PropertyValues Rehearse(
            Vault vault,
            IInstanceModel instanceModel,
            MetadataResult metadataresult,
            ObjectVersionAndProperties objectVersionAndProperties,
            ILoggingContext parentLoggingContext)
        {
            PropertyValues propertyValuesRes = new PropertyValuesClass();
            using (var actionScope = logger?.BeginLoggingContext(parentLoggingContext, $"[Rehearse]"))
            {
                var propertyValuesToUpdate = GetPropertyValuesToUpdate(vault, instanceModel, objectVersionAndProperties, metadataresult, parentLoggingContext);

                // Sanity check for duplicate property value entries in the output
                // (suggestions may be applied more than once for a given property).
                var fixedPropertyValuesToUpdate = new PropertyValuesClass();
                var uniquePropDefs = new HashSet<int>();
                foreach(PropertyValue pv in propertyValuesToUpdate)
                {
                    // Ensure that contents of fixedPropertyValuesToUpdate are always unique.
                    if(uniquePropDefs.Add(pv.PropertyDef))
                    {
                        fixedPropertyValuesToUpdate.Add(-1, pv);
                    }
                }
                
                return fixedPropertyValuesToUpdate;
            }
        }
        
        /// <summary>
        /// Scheduling tasks directly via the API will cause regular BI notifications and Auth token invalidation.
        /// This would mean running the tasks indirectly via webhooks and retrieving a new Auth token per task.
        /// Since this is heavy-handed and lengthy we use VAULTJOB tasks, which notifies on schedule (minutes) instead of predefined intervals (seconds).
        /// </summary>
        protected void AddToTaskQueue(IInstanceModel instanceModel, MFilesAPI.ObjectVersionAndProperties ovap, List<PropertyValue> changedPropertyValues, string instanceId, ILoggingContext parentLoggingContext)
        {
            // Sends a directive instead of writing directly, and returns without queueing when
            // there is no configuration, when cancellation is requested, or when no concurrent
            // processors are registered.
            var config = instanceModel.ConfigCanBeNull;

            if (config == null)
            {
                return;
            }
            
            // Cast so the queued-operation counter further down can be incremented.
            var state = instanceModel.State as CommonInstanceState;

            List<PropertyValueJA> newPropertyValues = new List<PropertyValueJA>();

            if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
            {
                return;
            }
            
            // Each value is converted through PropertyValueJA.Serialize, keeping the list's order,
            // so the directive carries its own copies of the values.
            foreach (PropertyValue pv in changedPropertyValues)
            {
                newPropertyValues.Add(new PropertyValueJA().Serialize(pv));
            }

            // Copies each ObjVer part, including the external repository identifiers and the
            // VersionEx fields, so the directive names the exact version. IsPromotion is true when
            // the ObjID is not managed. The overwrite flag is read from the configuration at queue
            // time.
            var directive = new SetMetadataDirective()
            {
                // Object related properties.
                ObjVerString = ovap.ObjVer.ObjVerString(),
                ExternalRepositoryName = ovap.ObjVer.ExternalRepositoryName,
                ExternalRepositoryObjectId = ovap.ObjVer.ExternalRepositoryObjectID,
                VersionExExternalRepositoryVersionId = ovap.ObjVer.VersionEx.ExternalRepositoryVersionID,
                VersionExExternalRepositoryVersionSortKey = ovap.ObjVer.VersionEx.ExternalRepositoryVersionSortKey,
                VersionExExternalRepositoryVersionSortKeyAsString = ovap.ObjVer.VersionEx.ExternalRepositoryVersionSortKeyAsString,
                VersionExType = (int)ovap.ObjVer.VersionEx.Type,
                VersionExVersion = ovap.ObjVer.VersionEx.Version,
                IsPromotion = !ovap.ObjVer.ObjID.IsManaged(),

                // Related to MetadataResult.
                ChangedPropertyValues = newPropertyValues,
                IsOverwrite = instanceModel.ConfigCanBeNull.OverwriteValues,
                InstanceId = instanceId,
            };

            // Without registered processors the built directive is discarded, and
            // TotalQueuedOperations stays unchanged.
            if (!instanceModel.AreConcurrentProcessorsRegistered)
            {
                return;
            }
            
            this.Application.QueueSetMetadata(instanceModel.ConcurrentQueueId, directive);
            
            // Track scheduled tasks for status information.
            lock (instanceModel.LockObject)
            {
                  // The instance model is shared across threads, so the increment is done under
                  // its lock to keep concurrent updates from being lost.
                  state.TotalQueuedOperations++;
            }


            parentLoggingContext?.Info($"Queued metdata update task.");
            
        }
        
        /// <summary>
        /// Chooses between a direct write and a queued task. Values are first filtered against the
        /// object's current properties using the overwrite setting, and if none remain nothing
        /// happens. A checked-out object is only logged and skipped. Otherwise SetMetadata is
        /// tried, and the directive is queued when the write yields no new version.
        /// </summary>
        protected ObjectVersionAndProperties SetMetadataOrScheduleTask(Vault vault, IInstanceModel instanceModel, ObjectVersionAndProperties ovap, PropertyValues newPropertyValues, IBatchConfiguration config, ILoggingContext parentLoggingContext)
        {
            var overwriteValues = config.OverwriteValues;
            var currentPropertyValues = ovap.Properties;
            List<PropertyValue> newPVs = new List<PropertyValue>();
            foreach (PropertyValue pv in newPropertyValues)
            {
                newPVs.Add(pv);
            }
            // The filter compares the staged values with currentPropertyValues, and its result
            // decides whether anything is written or queued at all.
            var propertyValuesToSet = SuggestionFilteringHelper.GetPropertyValuesToSet(
                newPVs,
                currentPropertyValues,
                overwriteValues,
                out var skippedPropertiesDueToFullOverwriteFalseCount,
                out var skippedPropertiesDueToNewValueIsEmptyCount);

            List<PropertyValue> propertyValuesToSetList = new List<PropertyValue>();
            foreach(PropertyValue pv in propertyValuesToSet)
            {
                propertyValuesToSetList.Add(pv);
            }
                

            if (propertyValuesToSetList.Any())
            {
                try
                {
                    if(instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        return null;
                    }
                    
                    // An existing checkout is tested first; such an object is logged and falls
                    // through to return null without being written or queued.
                    var isCheckedOut = vault.ObjectOperations.IsObjectCheckedOut(ovap.ObjVer.ObjID, true);

                    // If the object is checked out, log it and skip it.
                    if (isCheckedOut)
                    {
                        // Null characters in the ObjID's JSON are replaced with spaces before the
                        // text goes into the log message.
                        var skippingDueToCheckoutMessage = "Found a object which is in checked out state. " + 
                        "(Object: " + ovap.ObjVer.ObjID.ToJSON().Replace('\0', ' ') + "). Metadata values can not be set for " + 
                        "an object in this state.";
                        parentLoggingContext?.Info($"{skippingDueToCheckoutMessage}");
                    }
                    else
                    {
                        Stopwatch setMetadataTimer = Stopwatch.StartNew();
                        if(instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                        {
                            return null;
                        }
                        // The configured OverwriteValues flag is passed on, so it decides whether
                        // SetAllProperties or SetProperties performs the write.
                        var returnValue = SetMetadata(
                            vault,
                            instanceModel,
                            ovap.ObjVer,
                            propertyValuesToSetList,
                            instanceModel.ConfigCanBeNull.OverwriteValues,
                            parentLoggingContext,
                            out var tempOvap);

                        setMetadataTimer.Stop();
                        if (instanceModel.ConfigCanBeNull.ShowMetricLogs)
                        {
                            var actorSetMetadataOrScheduleTaskMetric = new Models.Metric
                            {
                                Server = instanceModel.State.ServerGuid,
                                MetricName = "Actor.SetMetadataOrScheduleTask",
                                ElapsedDuration = setMetadataTimer.ElapsedMilliseconds
                            };
                            instanceModel.State.Metrics.AddMetric(actorSetMetadataOrScheduleTaskMetric);
                        }


                        // A null tempOvap covers a false result from failure or cancellation as
                        // well as a true one without a version; in each of those cases the same
                        // values go to the task queue.
                        if (tempOvap != null)
                        {
                            return tempOvap;
                        }
                        parentLoggingContext?.Info($"Sending metadata update task - {propertyValuesToSetList.Count} properties to change.");
                        // The instance id sent with the directive is taken from the state's
                        // Namespace.
                        AddToTaskQueue(instanceModel, ovap, propertyValuesToSetList, instanceModel.State.Namespace, parentLoggingContext);
                    }
                }
                catch (ThreadAbortException)
                {
                    // Swallow this error - it may have been us that inadvertantly caused it.
                }
                catch (Exception exc)
                {
                    // An exception from the checkout test, the write or the queueing is recorded
                    // against the object's ID, and the method then returns null.
                    instanceModel.AddError(ovap.ObjVer.ObjID, exc);
                }

                return null;
            }
            // Reached only when filtering left no values to set.
            parentLoggingContext?.Info($"No changes to apply - suggestions are already on metadata card.");
            return null;


        }

        /// <summary>
        /// Mapping is skipped entirely when the result has no suggestions, which gives an empty
        /// collection.
        /// </summary>
        private PropertyValues GetPropertyValuesToUpdate(Vault vault, IInstanceModel instanceModel, ObjectVersionAndProperties objectVersionAndProperties, MetadataResult metadataresult, ILoggingContext parentLoggingContext)
        {
            PropertyValues propertyValuesToUpdate = new PropertyValuesClass();
            if (metadataresult.Suggestions.Count > 0)
            {
                propertyValuesToUpdate = GetPropertyValuesForBatchAction(vault, instanceModel, objectVersionAndProperties, metadataresult, instanceModel.ConfigCanBeNull, parentLoggingContext);
            }

            return propertyValuesToUpdate;
        }

        /// <summary>
        /// Runs the scenario filter first and maps only what it returns; with the base filter every
        /// suggestion reaches the mapper, which also gets the application context and the object's
        /// ID.
        /// </summary>
        private PropertyValues GetPropertyValuesForBatchAction(Vault vault, IInstanceModel instanceModel, ObjectVersionAndProperties objectVersionAndPropertiesBeforeUpdate, MetadataResult metadataResult, IBatchConfiguration config, ILoggingContext parentLoggingContext)
        {
            PropertyValues newSuggestions = new PropertyValuesClass();

            // Filter by scenario.
            var filteredSuggestions = FilterSuggestionsByScenario(vault, metadataResult, objectVersionAndPropertiesBeforeUpdate, config);


            newSuggestions = suggestionMappingHelper.MapPropertyValues(filteredSuggestions, this.Application.ApplicationContext, parentLoggingContext, objectVersionAndPropertiesBeforeUpdate.ObjVer.ObjID);
            parentLoggingContext?.Info($"{newSuggestions.Count} properties have been mapped.");


            return newSuggestions;
        }

        /// <summary>
        /// The base version returns the result unchanged; derived classes can override it to drop
        /// suggestions using the vault, the object's current version and the configuration.
        /// </summary>
        protected virtual MetadataResult FilterSuggestionsByScenario(Vault vault, MetadataResult metadataResult, ObjectVersionAndProperties ovaps, IBatchConfiguration config)
        {
            return metadataResult;
        }

        /// <summary>
        /// Replaces the class workflow cache on the existing helper, so only mappings made after
        /// this call use the new dictionary.
        /// </summary>
        public void SetCachedClassWorkflowsWithState(Dictionary<int, int[]> cachedClassWorkflowsWithState)
        {
            this.suggestionMappingHelper.CachedClassWorkflows = cachedClassWorkflowsWithState;
        }

        /// <summary>
        /// Replaces the property definition cache in the same way, affecting only mappings made
        /// after the call.
        /// </summary>
        public void SetCachedPropertyDefs(Dictionary<int, PropertyDef> cachedPropertyDefs)
        {
            this.suggestionMappingHelper.CachedPropertyDefs = cachedPropertyDefs;
        }
    }
}
