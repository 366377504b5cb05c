/*
 * Receives batches of objects from the crawler for one discovery target, either the vault itself
 * or an external repository connection, and feeds them into the run's evaluation or scenario
 * state. The constructor caches property definitions and class workflow data, hands them to a
 * DiscoveryActor, builds the crawler configuration and starts a ten-second retry timer.
 * IndexObjects filters each object, promotes unmanaged ones during a real run and passes the
 * survivors to the discovery service. The timer handler watches a paused run: it resumes or
 * re-evaluates once every external repository reports Working, or switches the run off after too
 * many failed checks.
 */
using CyviRel.BatchProcessor.Configuration.Interfaces;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.Common;
using MFilesAPI;
using SolviVio.AppTasks;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime;
using System.Timers;
using System.Linq;
using SolviVio.Configuration.Logging;
using CyviRel.Discovery.BatchProcessor.Scenarios;
using CyviRel.Discovery.Helpers;
using CyviRel.BatchProcessor.Configuration;
using SolviVio.Common;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.Models;
using CyviRel.BatchProcessor.Components.State;
using System.IO;
using System.Collections.Concurrent;
using SolviVio.Configuration;
using System.Threading;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Components;

namespace CyviRel.Discovery.BatchProcessor.Components
{
   public class ObjectIndexer : MarshalByRefObject, IObjectIndexer, IDisposable
   {
      private readonly DiscoveryInstanceModel instanceModel;

      public ObjectIndexerConfiguration Configuration { get; }
      public string Id { get; }
      private Application Application { get; }
      private MFilesAPI.Vault Vault => Application.ApplicationContext.PermanentVault;
      private DiscoveryActor Actor { get; }
      private IndexingConfiguration IndexingConfiguration { get; }
      /// <summary>
      /// Filled once in the constructor, keyed by property definition ID, and shared with the
      /// actor.
      /// </summary>
      private readonly Dictionary<int, PropertyDef> cachedPropertyDefs = new Dictionary<int, PropertyDef>();
      /// <summary>
      /// Maps a class ID to a two-element array holding the class's workflow ID and then one
      /// transition ID from that workflow. Classes without a workflow or without transitions have
      /// no entry.
      /// </summary>
      private readonly Dictionary<int, int[]> cachedClassWorkflowsWithState = new Dictionary<int, int[]>();

      private System.Timers.Timer RetryTimer { get; set; }

      private const int MaximumRetryAttempts = 10;

      private double TimerIntervalInMs { get; } = 10000; //ten seconds

      private string TargetName { get; }

      private bool disposed = false;

      private List<MFilesAPI.ObjectVersionAndProperties> RetryObjects { get; set; } = new List<ObjectVersionAndProperties>();

      public ObjectIndexer(string id, IndexingConfiguration indexingConfiguration, Application application, DiscoveryInstanceModel instanceModel, bool notifyEmptyObjectSets, bool indexManagedObjects = false)
      {
         // Allow us to take the object indexer offline without rebooting or uninstalling the vault app
         if (instanceModel.ConfigCanBeNull == null)
         {
            // Returning here leaves Id, Configuration, the caches and the timer unset.
            return;
         }

         this.Id = id;
         this.Application = application;
         this.instanceModel = instanceModel;
         IndexingConfiguration = indexingConfiguration;

         this.FillCacheWithPropertyDefs();
         this.FillCacheWithClassWorkflowIds();

         Actor = new DiscoveryActor(instanceModel, application, cachedPropertyDefs, cachedClassWorkflowsWithState);

         var requiredFileExtensions = CrawlerFilterCriteria.ParseFileExtensions(indexingConfiguration.CrawlerFilterCriteria.AcceptedFileExtensions);
         // Ignored extensions apply only when no accepted extensions are listed. For example, with
         // an accepted list such as pdf, the ignored set is empty and the accepted list alone
         // decides.
         var ignoredFileExtensions = requiredFileExtensions.Count > 0 ?
            new System.Collections.Generic.HashSet<string>() :
            CrawlerFilterCriteria.ParseFileExtensions(indexingConfiguration.CrawlerFilterCriteria.IgnoredFileExtensions);

         List<CyviRel.Extensibility.ExternalRepositories.FolderInExternalRepository> externalRepositoryFolders;
         
         // Managed indexing reports under the fixed target name Vault. Otherwise the configuration
         // must be an ExternalRepositoryIndexingConfiguration, and its connection ID becomes the
         // target name used later to look up target state.
         if (indexManagedObjects)
         {
            TargetName = "Vault";
         }
         else
         {
            var externalRepositoryConfiguration = indexingConfiguration as ExternalRepositoryIndexingConfiguration;
            TargetName = externalRepositoryConfiguration.RepositoryConnectionId;
         }
         // Each indexed repository ID becomes one crawled folder with an empty folder identity.
         externalRepositoryFolders = indexingConfiguration.IndexedRepositoryIds.Select(p => new CyviRel.Extensibility.ExternalRepositories.FolderInExternalRepository(p, new CyviRel.Extensibility.ExternalRepositories.FolderIdentity(""))).ToList();
         string repoString = "";
         foreach (var folder in externalRepositoryFolders)
         {
            // Builds a comma-joined list for the debug log; for example, two folders A and B give
            // "A,B," with a trailing comma.
            repoString = repoString + folder.FolderInfo.Path.DisplayName + ",";
         }
         if (externalRepositoryFolders.Count > 0)
         {
            instanceModel.Logger?.Debug($"Crawler folders: {repoString}");
         }

         // Managed and unmanaged indexing are exclusive per indexer. Only the latest versions of
         // non-folder objects that have files are sent. Batches hold at most 20 objects, and the
         // quick and full reindex intervals come from the indexing configuration.
         this.Configuration = new CyviRel.Extensibility.ObjectIndexer.ObjectIndexerConfiguration()
         {
            IndexDocumentVault = indexManagedObjects,
            ExternalRepositoryFolders = externalRepositoryFolders,
            RequiredFileExtensions = requiredFileExtensions.ToList(),
            IgnoredFileExtensions = ignoredFileExtensions.ToList(),
            IndexObjectsWithNoFiles = false,
            IndexUnmanagedObjects = !indexManagedObjects,
            IndexManagedObjects = indexManagedObjects,
            ReindexAfterObjectDestroyed = false,
            IndexAllVersions = false,
            IndexFolderObjects = false,
            QuickReindexIntervalInHours = indexingConfiguration.ChangeCheckIntervalInHours,
            FullReindexIntervalInHours = indexingConfiguration.FullReEvaluationIntervalInHours,
            RequireDatabaseTransaction = true,
            MaxObjectsInBatch = (uint)20,
            NotifyEmptyObjectSets = notifyEmptyObjectSets
         };
         instanceModel.Logger?.Debug($"NotifyEmptyObjectSets = {notifyEmptyObjectSets}, indexManagedObjects = {indexManagedObjects}");

         if (RetryTimer == null)
         {
            // Fires every 10,000 ms, and AutoReset keeps it repeating until AutoAttemptResume
            // stops it.
            RetryTimer = new System.Timers.Timer(TimerIntervalInMs);
            RetryTimer.Elapsed += AutoAttemptResume;
            RetryTimer.AutoReset = true;
         }
         RetryTimer.Start();
      }

      public void IndexObjects(IOperationContext operationContext, ObjectVersionAndPropertiesOfMultipleObjects objectsToIndex)
      {
         // Allow us to take the object indexer offline without rebooting or uninstalling the vault app
         if (this.instanceModel.ConfigCanBeNull == null)
         {
            return;
         }

         // A DryRun run state means evaluation. This decides which target-state collection is read
         // here and which state object receives results below.
         bool isEvaluating = instanceModel.State.RunState == RunStateEnum.DryRun;
         var targetState = (isEvaluating ? instanceModel.State.EvaluationState.TargetStates : instanceModel.State.ScenarioState.TargetStates).GetTarget(TargetName);

         // Batches for a target with no tracked state are dropped.
         if (targetState == null)
         {
            return;
         }

         using (var methodLoggingContext = instanceModel.Logger?.BeginLoggingContext($"[IndexObjects {Id}]"))
         {
            // Set the start time of the retrieval wait
            // If this is a new retrieval (completion time has been reset to min value) set the start time
            if (TargetName == "Vault" && targetState.ManagedRetrievalStartTime == DateTime.MinValue)
            {
               targetState.ManagedRetrievalStartTime = DateTime.UtcNow;
            }
            else if (TargetName != "Vault" && targetState.UnmanagedRetrievalStartTime == DateTime.MinValue)
            {
               targetState.UnmanagedRetrievalStartTime = DateTime.UtcNow;
            }

            var instanceState = instanceModel.InstanceState;
            var evaluationState = instanceState.EvaluationState as EvaluationState;
            var scenarioState = instanceState.ScenarioState as DiscoveryScenarioState;

            var clusterMaster = this.Application.BatchProcessor as DiscoveryService;
            
            if (!ObjectIndexerHelper.PassesPreSponsorChecks(Id, instanceState, targetState, methodLoggingContext))
            {
               return;
            }
            // The batch is wrapped so the finally block can release it whatever happens during
            // processing.
            var objects = new RemoteRef<ObjectVersionAndPropertiesOfMultipleObjects>(objectsToIndex);
            
            // A failing check here ends the retrieval. Outside evaluation, a background task
            // unregisters the processors without destroying them and re-registers concurrent
            // processors only if unregistering succeeded. The completion time is then stamped
            // once, following the same MinValue rule as the start time.
            if (!ObjectIndexerHelper.PassesNotifyEmptyObjectSets(Id, instanceState, objects, Configuration.NotifyEmptyObjectSets, methodLoggingContext))
            {
               // if evaluation ended, ensure all processors get unregistered
               if (!isEvaluating)
               {
                  Task.Run(async () =>
                  {
                     if (await instanceModel.UnregisterProcessorsAsync(destroy: false))
                     {
                        instanceModel.RegisterConcurrentProcessors(this.Application.ApplicationContext);
                     }
                  });
               }

               // Check if this was the first retrieval, set end time
               if (TargetName == "Vault" && targetState.ManagedRetrievalCompletionTime == DateTime.MinValue)
               {
                  targetState.ManagedRetrievalCompletionTime = DateTime.UtcNow;
               }
               else if (TargetName != "Vault" && targetState.UnmanagedRetrievalCompletionTime == DateTime.MinValue)
               {
                  targetState.UnmanagedRetrievalCompletionTime = DateTime.UtcNow;
               }
               return;
            }
            
            methodLoggingContext?.Trace($"Received IndexObjects call for indexer.");

            var objectsFilteredByFilterCriteria = new List<ObjID>();
            var discoveredObjectsList = new List<ObjectReference>();

            int i = 0;
            try
            {
               // Fill the object list
               var retrievedObjects = ObjectIndexerHelper.PopulateObjectList(Vault, objects, RetryObjects);

               // If this is not a multi-level object scenario: skip checkin, checkout and external objects
               var initialSkipList = ObjectIndexerHelper.PopulateInitialSkipList(retrievedObjects, methodLoggingContext);

               // Debug the number of discovered objects to the logging context
               methodLoggingContext?.Info($"Crawler returned {retrievedObjects.Count} objects.");

               // Holds only the objects sent on to the discovery service. In evaluation nothing is
               // added, so an empty list is passed on.
               var idsForDiscovery = new List<ObjVer>();

               // Assume we always have at least one object at this point, due to the outer empty object check
               foreach (var objEntry in retrievedObjects)
               {
                  i += 1;
                  ObjID objId = objEntry.ObjVer.ObjID;
                  // Managed objects are described by their numeric ID and unmanaged ones by their
                  // external repository object ID; the descriptor is used only in log messages.
                  String objectDescriptor = objId.IsManaged() ? objEntry.ObjVer.ObjID.ID.ToString() : objEntry.ObjVer.ObjID.ExternalRepositoryObjectID;
                  var objIdWithVersion = new ObjectReference(objId);

                  using (var innerLogContext = instanceModel.Logger?.BeginLoggingContext(methodLoggingContext, $"{objIdWithVersion}"))
                  {
                     if (!ObjectIndexerHelper.PassesCommonValidationChecks(objEntry, initialSkipList, IndexingConfiguration.SkipObjectVersionsCreatedByServer, innerLogContext))
                     {
                        continue;
                     }

                     var config = instanceModel.ConfigCanBeNull as DiscoveryConfiguration;

                     // Multi-file documents are skipped only in the AutoClassification scenario;
                     // other scenarios let them through.
                     if (!objEntry.VersionData.SingleFile && config.Scenario == BatchScenarioType.ScenarioType.AutoClassification)
                     {
                        innerLogContext?.Info($"Skipping: Auto classification for multi-file document");
                        continue;
                     }

                     var crawlerFilterCriteria = IndexingConfiguration.CrawlerFilterCriteria;

                     // Objects that fail the crawler filter criteria are collected separately so
                     // they are recorded as filtered rather than silently dropped.
                     if (!ManagedObjectUtilities.PassesFilteringCheck(instanceModel, objEntry, crawlerFilterCriteria, Application.ApplicationContext, innerLogContext, out var vaultObjectFileAccessor))
                     {
                        objectsFilteredByFilterCriteria.Add(objEntry.ObjVer.ObjID);
                        continue;
                     }

                     if (isEvaluating)
                     {
                        // ***** Evaluating
                        innerLogContext?.Debug($"Found unevaluated object - adding {objectDescriptor}.");
                        discoveredObjectsList.Add(objIdWithVersion);
                     }
                     else if (objEntry.ObjVer.ObjID.IsUnmanaged())
                     {
                        var newUnmanagedDocument = objEntry;
                        innerLogContext?.Debug($"Unmanaged object, promoting before IML invoke.");
                        // During a real run an unmanaged object is promoted first. The promoted
                        // version goes to discovery, while the state still records the original
                        // reference. A failed promotion records nothing.
                        var promoteSuccess = Actor.Promote(Vault, instanceModel, objEntry.ObjVer, out newUnmanagedDocument);
                        if (promoteSuccess)
                        {
                           discoveredObjectsList.Add(objIdWithVersion);
                           idsForDiscovery.Add(newUnmanagedDocument.ObjVer);
                        }
                     }
                     else
                     {
                        discoveredObjectsList.Add(objIdWithVersion);
                        idsForDiscovery.Add(objEntry.ObjVer);
                     }
                  }
               } // End foreach obj in database returned objects to index

               string tottalIndexingString = $"Crawler processed {discoveredObjectsList.Count} objects " +
                  $"after skip rules and filtering.";

               methodLoggingContext?.Info($"{tottalIndexingString}");

               // When evaluating, discovered and filtered objects go to the evaluation state;
               // otherwise they go to the scenario state. Empty lists are not passed.
               if (isEvaluating)
               {
                  if (discoveredObjectsList.Count > 0)
                  {
                     evaluationState.AddMultipleObjects(discoveredObjectsList);
                  }

                  if (objectsFilteredByFilterCriteria.Count > 0)
                  {
                     evaluationState.AddMultipleFilteredObjects(objectsFilteredByFilterCriteria);
                  }
               }
               else
               {
                  if (discoveredObjectsList.Count > 0)
                  {
                     scenarioState.AddMultipleObjects(discoveredObjectsList);
                  }

                  if (objectsFilteredByFilterCriteria.Count > 0)
                  {
                     scenarioState.AddMultipleFilteredObjects(objectsFilteredByFilterCriteria);
                  }
               }

               // Discover objects in multi-level mode
               clusterMaster.DiscoveryObjectVersions(idsForDiscovery, operationContext, instanceModel, this.Application.ApplicationContext, isEvaluating);
            }
            catch (Exception ex)
            {
               // Any exception is logged and swallowed. A failure inside the loop therefore leaves
               // this batch neither recorded in state nor sent to discovery.
               instanceModel.Logger?.Error(ex);
            }
            finally
            {
               // Runs on every path that enters the try block, so the remote batch is always
               // released.
               objects.Release();
            }
         }
      }

      /// <summary>
      /// Destroyed objects are ignored, which matches ReindexAfterObjectDestroyed being off in the
      /// configuration.
      /// </summary>
      public void IndexDestroyedObjects(IOperationContext operationContext, ObjIDs objectIds)
      {
      }

      private void AutoAttemptResume(object sender, ElapsedEventArgs e)
      {
         // Only the main node drives auto-resume, and only while a configuration exists and the
         // run is paused.
         if (!instanceModel.State.IsMainNode)
         {
            return;
         }

         // Allow us to take the object indexer offline without rebooting or uninstalling the vault app
         if (this.instanceModel.ConfigCanBeNull == null)
         {
            return;
         }

         // Auto resume only applies when the run has been paused
         if (instanceModel.State.RunState != RunStateEnum.Paused)
         {
            return;
         }

         var clusterMaster = this.Application.BatchProcessor as DiscoveryService;

         if (clusterMaster == null)
         {
            return;
         }

         var instanceState = instanceModel.InstanceState;
         var batchConfiguration = instanceModel.ConfigCanBeNull;
         var targetConfiguration = batchConfiguration.TargetConfiguration;

         // Collects every indexed repository ID across all configured external repositories. With
         // none, All returns true, so the first tick resumes at once.
         var externalRepositoryIds = targetConfiguration.ExternalRepositories.SelectMany(a => a.IndexedRepositoryIds).ToArray<string>();

         // Each tick that finds a repository not Working adds one retry. With the 10-second
         // interval, ten failing ticks raise the count to 10, and the eleventh tick turns the run
         // off, about 110 seconds after the first check.
         if (instanceState.ScenarioState.RetryCount < MaximumRetryAttempts)
         {
            if (!externalRepositoryIds.All(IsRepositoryInWorkingOrder))
            {
               lock (instanceModel.LockObject)
               {
                  instanceState.ScenarioState.RetryCount += 1;
               }
            }
            else
            {
               // Reevaluate if we were evaluating
               if (instanceState.PauseOrigin == RunStateEnum.DryRun)
               {
                  // A pause that interrupted evaluation restarts evaluation; any other pause only
                  // sets the ResumeJob flag.
                  clusterMaster.RunEvaluation(instanceModel, null);
               }
               else
               {
                  instanceState.ResumeJob = true;
               }
               // Resuming resets the retry count and stops the timer. The timer is started only in
               // the constructor, so auto-resume does not run again for this indexer.
               instanceState.ScenarioState.RetryCount = 0;
               RetryTimer.Stop();
               return;
            }
         }
         else
         {
            lock (instanceModel.LockObject)
            {
               // Once retries are exhausted, the run is switched off and the vault's object
               // indexers are refreshed before the timer stops.
               instanceState.RunState = RunStateEnum.Off;
            }

            Application.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();

            this.RetryTimer.Stop();

            string logString = $"Retry threshold has been exceeded - stopping.";
            instanceModel.Logger?.Info($"{logString}");
         }
      }

      private bool IsRepositoryInWorkingOrder(string repoId)
      {
         // A repository counts as usable only when its connection state is exactly Working.
         return Application.ApplicationContext.ServerAccess.RepositoryConnectors.GetConnectionStatus(repoId).State == ConnectionState.Working;
      }

      private void FillCacheWithPropertyDefs()
      {
         var defs = Vault.PropertyDefOperations.GetPropertyDefs();
         foreach (PropertyDef def in defs)
         {
            // Dictionary.Add throws on a repeated property definition ID, which would make
            // construction fail.
            cachedPropertyDefs.Add(def.ID, def);
         }
      }

      private void FillCacheWithClassWorkflowIds()
      {
         var objectClasses = Vault.ClassOperations.GetAllObjectClasses();

         foreach (ObjectClass objectClass in objectClasses)
         {
            // Classes whose workflow ID is zero or below are treated as having no workflow and are
            // skipped.
            if (objectClass.Workflow > 0)
            {
               var workflowTransitions = Vault.WorkflowOperations.GetWorkflowStateTransitions(objectClass.Workflow, new TypedValue());

               if (workflowTransitions.Count > 0)
               {
                  // The stored transition ID is taken from position Count of the returned
                  // collection, and entries exist only for workflows that return at least one
                  // transition.
                  cachedClassWorkflowsWithState.Add(objectClass.ID, new int[] { objectClass.Workflow, workflowTransitions[workflowTransitions.Count].ID});
               }
            }
         }
      }

      protected virtual void Dispose(bool disposing)
      {
         // Repeated calls do nothing. Only the disposing path touches the timer, which is null if
         // the constructor returned early.
         if (disposed)
         {
            return;
         }
         if (disposing)
         {
            disposed = true;

            RetryTimer?.Dispose();
         }

         disposed = true;
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

   }
}
