using System.Collections.Generic;
using System.Threading.Tasks;
using CyviRel.BatchProcessor.Configuration.Interfaces;
using SolviVio.AppTasks;

namespace CyviRel.BatchProcessor.Components.Interfaces
{
	/// <summary>
	/// Instance model manager <br/>
	/// Keeps track of all the instance models, that contain states and config for the background analyzer processes for this node
	/// </summary>
	public interface IInstanceModelManager
    {
        /// <summary>
        /// Identifies the server this manager runs on, so instance state can tell which server owns
        /// an instance.
        /// </summary>
        string ServerGuid { get; }
        /// <summary>
        /// Keyed by instance id; GetInstanceModel returns an empty model for ids that are not in
        /// here.
        /// </summary>
        Dictionary<string, IInstanceModel> InstanceModels { get; set; }

		/// <summary>
		/// Determines if this process is the main process on the node, used to determine if certain types of activities
		/// should be performed, such as downloading vault app updates, since this should only be done by one node
		/// in a clustered vault
		/// </summary>
		bool IsMainNode { get; set; }

		/// <summary>
        /// Gets an instance model for the instance id
        /// </summary>
        /// <param name="instanceId">wanted instance id</param>
        /// <returns>The instance model  or if an instanceId is not found returns an empty instanceModel that can be used to configure a new instance</returns>
        IInstanceModel GetInstanceModel(string instanceId);

        /// <summary>
        /// Gets an instance model for the instance id
        /// </summary>
        /// <param name="instanceId">wanted instance id</param>
        /// <param name="batchConfiguration"></param>
        /// <returns>The instance model  or if an instanceId is not found returns an empty instanceModel that can be used to configure a new instance</returns>
        IInstanceModel GetInstanceModel(string instanceId, IBatchConfiguration batchConfiguration);

        /// <summary>
        /// Return the service application
        /// </summary>
        /// <returns></returns>
        IBatchProcessorService GetHostService();

		/// <summary>
		/// Creates a concurrent queue with automatic concurrency and Automatic cleanup.
		/// </summary>
		/// <param name="concurrentQueueId">The identifier of he queue</param>
		/// <param name="processors">The optional list of receivers that will accept tasks.</param>
		/// <param name="taskQueueSettings">How the queue should behave in terms of automatic cleanup.</param>
		bool RegisterInstanceConcurrentQueue(string concurrentQueueId, List<Processor> processors, TaskQueueSettings taskQueueSettings);

		/// <summary>
		/// Unregisters a service concurrent queue.
		/// </summary>
		/// <returns>True when the back ground processors were unregistered or did not exist, False when there were tasks still left in the main queue</returns>
		Task<bool> UnregisterInstanceConcurrentQueueAsync(string concurrentQueueId, bool destroy = false);

		/// <summary>
		/// Cancels the background tasks
		/// </summary>
		void CancelBackgroundTasks();

		/// <summary>
		/// Save run states
		/// </summary>
		void SaveRunStates();
	}
}
