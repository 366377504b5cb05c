/*
 * Keeps one process-wide instance-model manager for the discovery application and routes its queue
 * work to the application's batch processor service. The three-argument GetInstance must run
 * first: it creates the manager under a lock, and the parameterless overload then returns that
 * same object or throws. Each configuration update rebuilds the instance model for its instance
 * ID. Assigning a different logging configuration pushes it straight to the log manager.
 */
using CyviRel.AIVaultAppFramework.VaultApplications;
using CyviRel.Discovery.Logging;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Configuration.Interfaces;
using SolviVio.AppTasks;
using SolviVio.Configuration.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyviRel.Discovery.BatchProcessor.Components
{
   public class DiscoveryInstanceModelManager : CyviRel.BatchProcessor.Components.InstanceModelManager
   {
      //Singleton instance manager
      private static DiscoveryInstanceModelManager instanceModelManager;
      //singleton lock
      private static readonly object singletonLock = new object();

      private DiscoveryApplicationLoggingConfiguration currentLoggingConfig = null;
      internal Application DiscoveryApplication => Application as Application;
      internal DiscoveryService Service => DiscoveryApplication.BatchProcessor as DiscoveryService;
      /// <summary>
      /// Null when the application is not a LicensedVaultApplicationWithTaskManager, so callers
      /// must treat null separately from false.
      /// </summary>
      public bool? IsTaskManagerReady => (DiscoveryApplication as LicensedVaultApplicationWithTaskManager)?.IsTaskManagerReady;

      public DiscoveryApplicationLoggingConfiguration CurrentLoggingConfig
      {
         get
         {
            return currentLoggingConfig;
         }
         set
         {
            // Only a changed value is applied, so assigning the current configuration again does
            // not trigger a log manager update.
            if (currentLoggingConfig != value)
            {
               currentLoggingConfig = value;
               LogManager.UpdateConfiguration(currentLoggingConfig);
            }
         }
      }

      /// <summary>
      /// Get managed instance of DiscoveryInstanceModelManager
      /// </summary>
      public static DiscoveryInstanceModelManager GetInstance(Application application, string serverGuid, bool isMainNode)
      {
         lock (singletonLock)
         {
            // The arguments only matter on the first call. Later calls get the existing manager
            // even if they pass a different application, server GUID or node flag.
            if (instanceModelManager == null)
            {
               instanceModelManager = new DiscoveryInstanceModelManager(application, serverGuid, isMainNode);
            }
            return instanceModelManager;
         }
      }

      /// <summary>
      /// Get managed instance of DiscoveryInstanceModelManager
      /// </summary>
      public static DiscoveryInstanceModelManager GetInstance()
      {
         // Reads the field without taking the lock and throws ApplicationException until the
         // three-argument overload has created the manager.
         if (instanceModelManager == null)
         {
            throw new System.ApplicationException("Instance model manager not initialized.");
         }
         return instanceModelManager;
      }

      /// <summary>
      /// The constructor is public, so a manager built here is separate from the one held by
      /// GetInstance.
      /// </summary>
      public DiscoveryInstanceModelManager(Application application, string serverGuid, bool isMainNode) : base(application, serverGuid, isMainNode)
      {
         this.currentLoggingConfig = new DiscoveryApplicationLoggingConfiguration();
      }

      public override IInstanceModel UpdateInstanceModelConfig(string instanceId, IBatchConfiguration configuration)
      {
         // Any model already stored for this instance ID is replaced by a fresh
         // DiscoveryInstanceModel. The new model gets this node's main-node flag and server GUID
         // before it is returned.
         lock (this.lockObject)
         {
            var permanentVault = this.ApplicationContext.PermanentVault;

            this.InstanceModels[instanceId] = new DiscoveryInstanceModel(instanceId, this, configuration, permanentVault);
            this.InstanceModels[instanceId].State.IsMainNode = this.IsMainNode;
            this.InstanceModels[instanceId].State.ServerGuid = this.ServerGuid;
            return this.InstanceModels[instanceId];
         }
      }

      public override IBatchProcessorService GetHostService()
      {
         return this.Service;
      }

      /// <summary>
      /// Queue registration and removal pass straight to the discovery service, and its result is
      /// returned unchanged.
      /// </summary>
      public override bool RegisterInstanceConcurrentQueue(string concurrentQueueId, List<Processor> processors, TaskQueueSettings taskQueueSettings)
      {
         return this.Service.RegisterInstanceConcurrentQueue(concurrentQueueId, processors, taskQueueSettings);
      }

      public bool RegisterInstanceSequentialQueue(string sequentialQueueId, List<Processor> processors, TaskQueueSettings taskQueueSettings)
      {
         return this.Service.RegisterInstanceSequentialQueue(sequentialQueueId, processors, taskQueueSettings);
      }

      // <summary>
      // Unregister and destroy the instance concurrent queue for this instance, if needed
      // </summary>
      public override async Task<bool> UnregisterInstanceConcurrentQueueAsync(string concurrentQueueId, bool destroy = false)
      {
         return await this.Service.UnregisterInstanceConcurrentQueueAsync(concurrentQueueId, destroy);
      }
   }
}
