using System.Collections.Generic;
using CyviRel.BatchProcessor.Helpers.Directives;
using CyviRel.Extensibility.Applications;
using DotNetVersion = CyviRel.Extensibility.Framework.Utilities.DotNetFrameworkDetection.DotNetVersion;

namespace CyviRel.BatchProcessor.Components.Interfaces
{
	/// <summary>
	/// The host application that the batch processor components share for queueing work and
	/// reaching the vault.
	/// </summary>
	public interface IBatchProcessorApplication
	{
		/// <summary>
		/// Identifier of the system user this application acts as.
		/// </summary>
		int SystemUserId { get; }
		IApplicationContext ApplicationContext { get; }
		/// <summary>
		/// Services hosted by this application.
		/// </summary>
		IEnumerable<IService> Services { get; }

		/// <summary>
		/// Sends the metadata updates to the task processing receiver
		/// </summary>
		/// <param name="queueId">The identifier of the queue to send set metadata directive</param>
		/// <param name="directive">The directive to send</param>
		void QueueSetMetadata(string queueId, SetMetadataDirective directive);

		/// <summary>
		/// Sends the metadata updates to the task processing receiver
		/// </summary>
		/// <param name="queueId">The identifier of the queue to send set metadata directive</param>
		/// <param name="directive">The directive to send</param>
		void QueueSetMetadataWithMetametadata(string queueId, SetMetadataWithMetametadataDirective directive);

		/// <summary>
		/// Sends the analyze objects to the task processing receiver
		/// </summary>
		/// <param name="queueId">The identifier of the queue to send set metadata directive</param>
		/// <param name="directive">The directive to send</param>
		bool QueueAnalyzeObjects(string queueId, AnalyzeObjectsDirective directive);

		/// <summary>
		/// Initializes the application.
		/// </summary>
		void Initialize(IOperationContext operationContext, IApplicationContext applicationContext);


		/// <summary>
		/// Uninitializes the application.
		/// </summary>
		void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext);

		/// <summary>
		/// Installed .NET Framework version
		/// </summary>
		DotNetVersion InstalledDotNetFrameworkVersion { get; }
	}

	/// <summary>
	/// Common identity shared by every batch processor component: the instance it belongs to and
	/// its name.
	/// </summary>
	public interface IBatchProcessorComponent
	{
		string InstanceId { get; }
		string Name { get; }

	}
}
