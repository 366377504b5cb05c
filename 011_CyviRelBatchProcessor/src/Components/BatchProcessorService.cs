/*
 * Abstract multi-instance service behind the batch processor application. It keeps hosted
 * components in ComponentsByInstance keyed by instance ID, with typed lookup helpers and
 * AddOrReplace for upserts. It adds the status-summary capability and instance commands to the
 * configuration domain, and builds serialized client responses that refresh the dashboard,
 * commands and status. Broadcast task handlers look up an instance model through
 * InstanceModelManager from the first message's directive, then cancel its token or unregister or
 * re-register its processors. Dispose waits on both semaphores before disposing them and the
 * resume timer, and AddOrReplace returns at once after disposal.
 */
using ClientDirective = SolviVio.Configuration.Domain.ClientDirective;
using CyviRel.AIVaultAppFramework.Helpers;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Helpers.Directives;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;
using SolviVio.AppTasks;
using SolviVio.Common;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CyviRel.BatchProcessor.Components
{
    /// <summary>
    /// Service class that's supposed to handle the execution of vault SendToMetadataAssistant tasks
    /// </summary>
    public abstract class BatchProcessorService<TConfig>
        : MultiInstanceIntelligenceComponentService<TConfig>, IBatchProcessorService, IDisposable, IInterconnectedService
        where TConfig : class, IIntelligenceComponentConfiguration, new()
    {
        #region Member fields

        /// <summary>
        /// Static fields of a generic class are shared by all services with the same TConfig, not
        /// per instance.
        /// </summary>
        protected static ulong elapsedSeconds = 0;
        protected static List<string> serverAttachments = new List<string>();

        public IInstanceModelManager InstanceModelManager { get; set; }

        protected Timer nodeStatusCheck = null;

        /// <summary>
        /// 20,000 ms, that is 20 seconds.
        /// </summary>
        protected readonly int checkIntervalMs = 20000;

        /// <summary>
        /// Keyed by component InstanceId; AddOrReplace is the upsert path.
        /// </summary>
        protected Dictionary<string, BatchProcessorComponent<TConfig>> ComponentsByInstance { get; } =
            new Dictionary<string, BatchProcessorComponent<TConfig>>();

        /// <summary>
        /// Initial and maximum count of one, so at most one holder; Dispose acquires it before
        /// disposing.
        /// </summary>
        protected readonly SemaphoreSlim componentsAccessSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Also a single-slot semaphore that Dispose waits on before disposing.
        /// </summary>
        protected readonly SemaphoreSlim resumeSemaphore = new SemaphoreSlim(1, 1);
        protected Timer vaultResumeTimer = null;
        protected readonly object lockObject = new object();


        protected string lastSelectedInstance = string.Empty;
        protected bool disposed = false;

        #endregion Member fields

        public BatchProcessorService(IOperationContext operationContext, VaultApplication application)
            : base(operationContext, application)
        {
        }

        #region Public methods
        public abstract void Start(IOperationContext operationContext);
        public abstract void Connect(IOperationContext operationContext);
        public abstract void Disconnect(IOperationContext operationContext);
        public abstract void Initialize(string serverGuid, bool isMainNode);
        #endregion Public methods

        #region Utility methods

        protected bool TryGetComponent<TComponent>(string key, out TComponent component)
            where TComponent : BatchProcessorComponent<TConfig>
        {
            // Returns true only when the key exists and the stored component is a TComponent; a
            // component of another type under that key gives false and null, the same as a missing
            // key.
            if (ComponentsByInstance.TryGetValue(key, out BatchProcessorComponent<TConfig> abstractComponent))
            {
                if (abstractComponent is TComponent typedComponent)
                {
                    component = typedComponent;
                    return true;
                }
            }
            component = null;
            return false;
        }

        public bool HasComponent<TComponent>(string key)
            where TComponent : BatchProcessorComponent<TConfig>
        {
            // The found component is discarded; only its presence and type matter.
            return TryGetComponent<TComponent>(key, out var _);
        }

        protected IEnumerable<TComponent> GetComponentsOfType<TComponent>()
            where TComponent : BatchProcessorComponent<TConfig>
        {
            // Lazily filters the live dictionary values, so changing ComponentsByInstance while
            // enumerating the result throws InvalidOperationException.
            return ComponentsByInstance.Values.OfType<TComponent>();
        }

        #endregion Utility methods

        #region Configuration

        public override List<IConfigurationDomainCommand> GetServiceSubDomainCommands(string instanceId)
        {
            // Get the default commands from the base.
            var subDomainCommands = base.GetServiceSubDomainCommands(instanceId);
            // Add our own commands..
            AddInstanceCommands(subDomainCommands, instanceId);
            // Return the result.
            return subDomainCommands;
        }

        protected abstract void AddInstanceCommands(List<IConfigurationDomainCommand> subDomainCommands, string instanceId);

        protected abstract ConfigurationDomainCommand AddNewCommand(string command, string message, string instanceId);

        public abstract IEnumerable<SolviVio.Configuration.ValidationFinding> GetValidationFindings(
            IOperationContext operationContext, string instanceId, TConfig newConfiguration);

        protected abstract override ConfigurableIntelligenceComponent<TConfig> CreateIntelligenceComponent(
            string instanceId,
            TConfig configuration);

        public override ConfigurationDomain.Capabilities GetServiceSubDomainCapabilities()
        {
            // Bitwise OR adds status-summary support to whatever capabilities the base reports.
            return base.GetServiceSubDomainCapabilities()
                   | ConfigurationDomain.Capabilities.SupportsStatusSummaryRequestProcessing;
        }

        #endregion Configuration


        #region Vault application tasks

        public abstract void SetMetadataTask(
            ITaskProcessingJob<SetMetadataDirective> job);

        public abstract void SetMetadataWithMetametadataTask(ITaskProcessingJob<SetMetadataWithMetametadataDirective> job);

        public abstract bool RegisterInstanceConcurrentQueue(string queueId, List<Processor> processors, TaskQueueSettings settings);

        public abstract void AnalyzeObjectsTask(ITaskProcessingJob<AnalyzeObjectsDirective> job);

        #endregion Vault application tasks

        #region Instance methods


        protected void AddOrReplace<TComponent>(TComponent component)
            where TComponent : BatchProcessorComponent<TConfig>
        {
            // Ensure we can't add new component in the middle of disposal
            if (disposed) return;

            bool lockAcquired = false;
            try
            {
                // Inferring the base component type matches any component with this ID, whatever
                // its concrete type, so the old entry is always removed before the add.
                if (TryGetComponent(component.InstanceId, out BatchProcessorComponent<TConfig> entity))
                {
                    lock (lockObject)
                    {
                        ComponentsByInstance.Remove(component.InstanceId);
                    }
                }

                // Any exception here is caught below and the method just returns, leaving the
                // caller no sign that the add failed.
                ComponentsByInstance.Add(component.InstanceId, component);
            }
            catch (ObjectDisposedException)
            {
                // Expected if a shutdown happens in the middle of this
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                if (lockAcquired && !disposed)
                {
                    componentsAccessSemaphore.Release();
                }
            }
        }


        #endregion Instance methods

        #region Extension methods

        protected string SaveConfigurationExtensionMethodOverride(
            IOperationContext operationContext,
            string instance,
            Dictionary<string, object> inputs)
        {
            // Needs a "text" entry in inputs; a missing key throws KeyNotFoundException, and a
            // non-string value is saved as null.
            string text = inputs["text"] as string;
            ConfigurationManager.SaveConfigurationData(operationContext, this, instance, text);
            // Returns an empty serialized response once the save has completed.
            return ConfigurationManager.SerializeObject(this, new ConfigurationDomainCommandResponse());
        }

        #region Dispose

        // Dispose() calls Dispose(true)
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing once disposed is set.
            if (!disposed)
            {
                if (disposing)
                {
                    try
                    {
                        // Blocks until both single-slot semaphores are free, so disposal waits for
                        // current holders; ObjectDisposedException is ignored.
                        componentsAccessSemaphore.Wait();
                        resumeSemaphore.Wait();
                    }
                    catch (ObjectDisposedException)
                    {
                        //Ignore: Expected possibility if a shutdown happens
                        //        in the middle of disposal
                    }

                    // Semaphores and the resume timer are disposed only on the disposing path, but
                    // disposed is set either way.
                    componentsAccessSemaphore?.Dispose();
                    resumeSemaphore?.Dispose();
                    vaultResumeTimer?.Dispose();
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Standard dispose pattern: no finalizer call is needed after explicit disposal.
            GC.SuppressFinalize(this);
        }
        #endregion Dispose

        #endregion Extension methods

        public void CancelInstanceTokenTask(IBroadcastProcessingJob<InstanceDirective> job)
        {
            // Only the first message's directive is read; any further messages in the job are not
            // used.
            var directive = job.Messages.FirstOrDefault().Directive;
            var serverGuid = job.CurrentServerGuid.ToString();
            
            var im = InstanceModelManager.GetInstanceModel(directive.InstanceId);

            im.Logger?.Trace($"Received CancelInstanceTokenTask call on server {serverGuid}.");
            
            // Cancels the instance's current token source if it has one.
            im.CancellationTokenSource?.Cancel();
        }

        public void UnregisterTaskQueuesTask(IBroadcastProcessingJob<InstanceDirective> job)
        {
            var directive = job.Messages.FirstOrDefault().Directive;
            var serverGuid = job.CurrentServerGuid.ToString();

            var im = InstanceModelManager.GetInstanceModel(directive.InstanceId);

            im.Logger?.Trace($"Received UnregisterTaskQueuesTask call on server {serverGuid}.");
            
            // Unregisters this instance's processors on the server that received the broadcast.
            im.UnregisterProcessorsAsync(false);
        }

        public virtual void RegisterTaskQueuesTask(IBroadcastProcessingJob<InstanceDirective> job)
        {
            var directive = job.Messages.FirstOrDefault().Directive;
            var serverGuid = job.CurrentServerGuid.ToString();

            var im = InstanceModelManager.GetInstanceModel(directive.InstanceId);

            im.Logger?.Trace($"Received RegisterTaskQueuesTask call on server {serverGuid}.");

            // A fresh token source replaces any earlier one, which CancelInstanceTokenTask may
            // have canceled, before processors are registered again.
            im.CancellationTokenSource = new CancellationTokenSource();
            im.RegisterConcurrentProcessors(ApplicationContext, -1);
        }

        protected string RefreshDashboard(string instance)
        {
            var response = new ConfigurationDomainCommandResponse();

            // The response holds a single RefreshDashboard directive for the instance's domain ID.
            response.Directives.Add(
                new ClientDirective.RefreshDashboard
                {
                    DomainId = GetDomainId(instance)
                }
            );

            return ConfigurationManager.SerializeObject(this, response);
        }

        protected string RefreshDashboardAndCommandsImpl(
            IOperationContext operationContext,
            string instanceId)
        {
            // The status summary is computed once and sent first, followed by commands and
            // dashboard content.
            var statusSummary = GetServiceSubDomainStatus(operationContext, instanceId);

            return ConfigurationManager.SerializeObject(this,
                new ConfigurationDomainCommandResponse
                {
                    Directives = new List<IClientDirective>
                    {
                        new ClientDirective.UpdateStatusSummary { StatusSummary = statusSummary },
                        new ClientDirective.UpdateCommands
                        {
                            DomainId = GetDomainId(instanceId),
                            Commands = GetServiceSubDomainCommands(instanceId)
                        },
                        new ClientDirective.UpdateDashboardContent
                        {
                            Content = GetDashboardContent(operationContext, instanceId)
                        }
                        }
                });
        }

        /// <summary>
        /// Writes a diagnostic message to the instance's log; unknown instances are ignored.
        /// </summary>
        public void AddMsg(string instanceId, string msg)
        {
            // Logged at Warn level; a missing model or logger means nothing is written.
            InstanceModelManager.GetInstanceModel(instanceId)?.Logger?.Warn($"{msg}");
        }

        protected void LogException(string instanceId, Exception exception, string message)
        {
            var im = InstanceModelManager.GetInstanceModel(instanceId);
            // Exceptions for unknown instances are dropped without logging.
            if (im == null)
                return;

            im.Logger?.Error(exception, $"{message}");
        }
    }
}
