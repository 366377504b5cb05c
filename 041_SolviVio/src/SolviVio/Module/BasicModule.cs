using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolviVio.Configuration;
using MFilesAPI;
using Newtonsoft.Json;
using SolviVio.Common.ApplicationTaskQueue;

namespace SolviVio.Module
{
	/// <summary>
	/// A basic implementation of <see cref="IModule" />, with all basic functionality.
	/// </summary>
	public abstract class BasicModule
		: IModule, SolviVio.Common.IMethodSource
	{
		/// <summary>
		/// Returns the configuration key of the module.
		/// </summary>
		/// <returns>The configuration key.</returns>
		public abstract string GetConfigKey();

		/// <summary>
		/// Returns the name of the module.
		/// </summary>
		/// <returns>The module name.</returns>
		public abstract string GetModuleName();

		/// <summary>
		/// Returns the description of the module.
		/// </summary>
		/// <returns>The module description.</returns>
		public abstract string GetModuleDescription();

		/// <summary>
		/// The module manager.
		/// </summary>
		public virtual IModuleManager ModuleManager { get; set; } = null;

		/// <summary>
		/// The assembly name (file name).
		/// </summary>
		public virtual string AssemblyName { get; set; } = null;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public BasicModule()
			: base()
		{

		}

		/// <summary>
		/// Configuration file for the module.
		/// </summary>
		/// <remarks>The default implementation does not handle loading the config.</remarks>
		public virtual IModuleConfiguration Configuration { get; protected set; } = null;

		/// <summary>
		/// Returns whether or not the module requires configuration.
		/// </summary>
		/// <remarks>
		/// This defaults to false, but can be set to true for modules that require configuration. For
		/// a module that requires configuration, they are available at startup.
		/// </remarks>
		public virtual bool ConfigurationRequired { get; protected set; }

		/// <summary>
		/// Returns a list of methods that have the given attribute.
		/// </summary>
		/// <typeparam name="T">The attribute type to return.</typeparam>
		/// <param name="unused">Return optional methods that don't apply (invalid configuration).</param>
		/// <returns>The method info.</returns>
		public virtual IEnumerable<MethodInfo> GetMethodsByAttribute<T>(bool unused = false)
			where T : Attribute
		{
			// Don't return optional methods if the setting does not match
			// Also the reverse: don't return non-optional methods if the flag is active.
			if (ModularVaultApplicationBase.IsModuleOperational(this, false) == unused)
				return new List<MethodInfo>();

			// This is reached only when IsModuleOperational matches the request: operational
			// modules list their methods when unused is false, and non-operational ones when it is
			// true. The lookup covers public and non-public instance methods, so private handlers
			// count, but static methods never do. Because inherit is true, an override still
			// matches when only the base declaration carries T. The result is lazy, so reflection
			// runs only when it is enumerated.
			return
				GetType()  // Obtain the type of the class
				.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)  // Obtain a list of methods
				.Where(method => method.IsDefined(typeof(T), true));  // Filter to only those with our defined custom attribute
		}

		/// <summary>
		/// Load the configuration for the module.
		/// </summary>
		/// <param name="vault">A vault reference.</param>
		/// <remarks>Throws a <see cref="ConfigurationLoadException"/>() if the configuration could not be loaded.</remarks>
		public virtual void LoadConfiguration(Vault vault)
		{
			// No action.
		}

		/// <summary>
		/// Unload the configuration for the module.
		/// </summary>
		public void UnloadConfiguration()
		{
			// Unload configuration.
			this.Configuration = null;
		}

		/// <summary>
		/// Validate the syntax of configuration.
		/// </summary>
		/// <param name="configurationData">The JSON string of configuration data.</param>
		public virtual void ValidateConfigurationSyntax(string configurationData)
		{
			// No syntax checks supported by default. Throw a ConfigurationSyntaxException if failed.
		}

		/// <summary>
		/// Validate the configuration.
		/// </summary>
		/// <param name="vault">The vault to validate against.</param>
		/// <param name="validationResult">The validation result object to use to record any results.</param>
		public virtual void ValidateConfiguration(Vault vault, SolviVio.Configuration.ValidationResultBase validationResult)
		{

		}

		/// <summary>
		/// Initialize the module.
		/// </summary>
		/// <param name="vault">The vault with which to initialize. Supports use of .NET dynamic.</param>
		/// <remarks>The default method does nothing, override it to support things like adding event handlers to the vault.</remarks>
		public virtual void Initialize(Vault vault)
		{
			// No action.
		}

		/// <summary>
		/// Start the module.
		/// </summary>
		/// <remarks>The default method does nothing.</remarks>
		public virtual void Start()
		{
			// No action.
		}

		/// <summary>
		/// Request the module to stop. It should shut down event handlers and timers and stop processing them, 
		/// but otherwise leave the module in a state where it could be restarted by calling <see cref="Start" />.
		/// </summary>
		public virtual void Stop()
		{
			// No action.
		}

		/// <summary>
		/// Request the modile to uninitialize. This is the opposite of <see cref="Initialize" />. Should be called on cleanup.
		/// </summary>
		/// <remarks>
		/// Should call Stop, to stop any processing if that's not yet occurred. After this point, the module should be completely
		/// shut down and will be eventually removed from memory.
		/// </remarks>
		public virtual void Uninitialize()
		{
			// No action.
		}
		
		/// <summary>
		/// Move configuration between namespace IDs.
		/// </summary>
		/// <param name="vault">The vault.</param>
		/// <param name="oldspace">The old namespace ID.</param>
		/// <param name="newspace">The new namespace ID.</param>
		/// <remarks>
		/// <para>Careful. This is a dangerous function - DANGER WILL ROBINSON!!</para>
		/// <para>Deletes the old configuration in the process.</para>
		/// <para>Only should be used for migrating data between namespaces.</para>
		/// </remarks>
		public void MoveConfigurationNamespace(Vault vault, string oldspace, string newspace)
		{
			// This reads the "configuration" key of the old namespace, the same key used for the
			// write and the blanking below.
			var configData = ModuleManager.ConfigurationStorage.ReadConfigurationData(vault, oldspace, "configuration");

			// Values of zero or one character count as no configuration and stay where they are.
			// The copy is written to the new namespace before the old one is blanked, so a failing
			// save leaves the original in place. A null result would throw here.
			if (configData.Length > 1)
			{
				// Save configuration in new location.
				ModuleManager.ConfigurationStorage.SaveConfigurationData(vault, newspace, configData, "configuration");

				// Delete the configuration data in the old location, no need to keep it around.
				ModuleManager.ConfigurationStorage.SaveConfigurationData(vault, oldspace, string.Empty, "configuration");
			}
		}

		/// <summary>
		/// Register a task queue for processing.
		/// </summary>
		/// <param name="queueName">The queue name.</param>
		/// <param name="processingBehavior">The processing behavior.</param>
		/// <param name="taskType">The task type.</param>
		/// <param name="taskProcessor">The task processor.</param>
		/// <param name="maximumPollingIntervalInSeconds">The maximum polling interval in seconds.</param>
		/// <param name="lastBroadcastId">The last SQL Server broadcast ID number.</param>
		public virtual void RegisterTaskQueue(
			string queueName,
			MFTaskQueueProcessingBehavior processingBehavior,
			TaskQueueManager.TaskType taskType,
			IApplicationTaskProcessor taskProcessor,
			int maximumPollingIntervalInSeconds,
			string lastBroadcastId = ""
		)
		{
			// If ModuleManager or its TaskQueueManager is null, the whole call is skipped without
			// error, so no queue is opened and the caller is not told. All other arguments are
			// passed through unchanged.
			this.ModuleManager?.TaskQueueManager
				?.OpenTaskQueue(
					queueName,
					processingBehavior,
					taskType,
					taskProcessor,
					maximumPollingIntervalInSeconds,
					lastBroadcastId,
					false
				);
		}
	}
}
