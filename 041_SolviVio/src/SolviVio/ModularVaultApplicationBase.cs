using MFilesAPI;

using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Core;
using SolviVio.Module;
using SolviVio.MultiserverMode;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SolviVio
{
	/// <summary>
	/// Base implementation for a modular V.A.F. application.
	/// </summary>
	/// <remarks>In most cases, it is best to inherit from this class.  See <see cref="SolviVio.MultiserverMode.MultiServerModeVaultApplicationModuleBase{T}"/> for an example.</remarks>
	public class ModularVaultApplicationBase
		: VaultApplicationBase, Module.IModuleManager
	{
		#region Static functionality

		/// <summary>
		/// Whether the module is operational.
		/// </summary>
		/// <param name="module">The module to test.</param>
		/// <param name="checkValidity">Whether the module validity should be checked.</param>
		/// <returns>True if the module is enabled/not required to be enabled, and the module configuration is valid.</returns>
		public static bool IsModuleOperational(IModule module, bool checkValidity)
		{
			// A null module is a caller error, not "not operational", so it throws rather than
			// returning false.
			if (null == module)
				throw new ArgumentNullException("module");

			// Defaults to not operational; only the two branches below can turn it on.
			bool result = false;

			// A module with configuration must be enabled, and also valid when checkValidity is
			// true. Initialization and shutdown pass false so that a module with invalid settings
			// is still initialized and later stopped.
			if (null != module.Configuration)
			{
				// If the module is enabled (if it supports it)
				if (module.Configuration.Enabled
					// And the settings are valid
					&& (!checkValidity || module.Configuration.Valid()))
					result = true;
			}
			else
			{
				// A module without configuration counts as operational only when it declares that
				// configuration is not required.
				if (!module.ConfigurationRequired)
					result = true;
			}

			// Example: Enabled true and Valid() false gives true when checkValidity is false, and
			// false when it is true.
			return result;
		}

		#endregion Static functionality

		/// <summary>
		/// Whether the modules are in error.
		/// </summary>
		/// <remarks>If this is set to true, the application will register itself with EventLogApplications.xml with an "Error" health status.</remarks>
		protected bool modulesInError;

		/// <summary>
		/// Modules that we have loaded.
		/// </summary>
		protected List<Module.IModule> modules;

		/// <summary>
		/// Whether the modules are in error.
		/// </summary>
		/// <remarks>If this is set to true, the application will register itself with EventLogApplications.xml with an "Error" health status.</remarks>
		public bool ModulesInError { get { return this.modulesInError; } }

		/// <summary>
		/// The module loader implementation in use.
		/// </summary>
		public virtual SolviVio.Module.IModuleLoader ModuleLoader { get; protected set; }

		/// <summary>
		/// Check whether a module can be loaded or not.
		/// </summary>
		/// <param name="module">The module in question.</param>
		public virtual bool AllowLoadOfModule(IModule module)
		{
			// Allow by default.
			return true;
		}

		/// <summary>
		/// Returns the specific module requested by name.
		/// </summary>
		/// <param name="moduleName">Name of the module requested.</param>
		/// <returns>Module with the specific configuration key requested or null if not found.</returns>
		public virtual SolviVio.Module.IModule GetModule(string moduleName)
		{
			// Before InitializeImpl has loaded modules, the list is null and every lookup returns
			// null. Matching is on the configuration key, not the type name, and the first match
			// wins if keys repeat.
			if (null != this.modules)
				return this.modules.FirstOrDefault(m => m.GetConfigKey() == moduleName);

			// Also reached between runs, when the list has been cleared but not nulled; in that
			// case the lookup above returns null anyway.
			return null;
		}

		/// <summary>
		/// Returns the specific application module requested by name.
		/// </summary>
		/// <param name="moduleName">Name of the module requested.</param>
		/// <returns>Module with the specific configuration key requested or null if not found.</returns>
		public virtual SolviVio.Module.IModule GetAppModule(string moduleName)
		{
			// Ensure the application is in a stable state.
			this.AssertApplicationInStableState();

			// Unlike GetModule, this asserts first, so it can throw while the application is
			// mid-reload.
			return GetModule(moduleName);
		}

		/// <summary>
		/// Installs the vault application.
		/// </summary>
		/// <param name="vault">The vault on which the vault application is being installed.</param>
		public override void Install(Vault vault)
		{
			// Base first
			base.Install(vault);

			// Resolve the module loader before we try to load them (in initialize).
			this.ModuleLoader = CreateModuleLoader();
		}

		/// <summary>
		/// Installs the vault application when called as a vault extension method.
		/// </summary>
		/// <param name="env">The calling environment, whose vault the application is installed on.</param>
		/// <returns>An empty output.</returns>
		[VaultExtensionMethod("VAF_Install", ExecutionPermission = Core.MFExtensionPermission.MFPermissionNone, RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public virtual string Install(EventHandlerEnvironment env)
		{
			// The environment's vault is the application's cache wrapper; Install wraps the vault itself.
			this.Install((env.Vault as MetadataCache.MetadataCacheVault)?.InnerVault ?? env.Vault);
			return "";
		}

		/// <summary>
		/// Initialize.
		/// </summary>
		public override void Initialize(Vault vaultSrc)
		{
			// Resolve the module loader before we try to load them (in initialize).
			this.ModuleLoader = CreateModuleLoader();

			// Pass on to the base class to do the actual initialization.
			base.Initialize(vaultSrc);
		}

		/// <summary>
		/// Creates an instance of the module loader to use in our application.
		/// </summary>
		/// <returns>The instantiated module loader instance.</returns>
		/// <remarks>
		/// Normally, you won't need to replace this.  
		/// You can replace <see cref="ModuleLoader"/> after V.A.F. loads to replace this choice anyway.
		/// </remarks>
		protected virtual IModuleLoader CreateModuleLoader()
		{
			// Modules are looked up in the "assemblies" folder, and the application's own assembly
			// is passed so the loader can relate modules to it.
			return new DynamicModuleLoader(this, "assemblies", this.GetType().Assembly);
		}

		/// <inheritdoc />
		protected override IMetadataStructureValidator CreateMetadataStructureValidator()
		{
			// InitializeImpl later casts this validator to IModuleConfigurationValidation, so an
			// override must return a type that implements that interface.
			return new ModuleConfigurationValidator();
		}
		/// <summary>
		/// Loads the modules available in the assemblies folder.
		/// </summary>
		protected virtual IEnumerable<Module.IModule> LoadModules(Vault vault)
		{
			// Load the modules from the assemblies folder.
			return this.ModuleLoader.LoadModules(vault, true, false, true)
				.ToList();
		}

		/// <summary>
		/// Loads event handler methods, and any methods decorated with
		/// <see cref="VaultExtensionMethod"/> that this application supports.
		/// </summary>
		/// <remarks>
		/// This function will be called when the methods must be loaded.
		/// </remarks>
		protected override void LoadHandlerMethods(Vault vault)
		{
			// Base first.
			base.LoadHandlerMethods(vault);

			// Register methods from all modules
			foreach (var module in this.modules)
				this.RegisterMethodsFromSource(module, vault);
		}

		/// <summary>
		/// Override this method to implement functionality invoked when VAF applications are started when they are installed to a vault.
		/// </summary>
		protected override void StartApplication()
		{
			// Proceed with base implementation.
			base.StartApplication();

			// Only modules that pass IsModuleOperational with validity checking are started;
			// invalid ones stay initialized but not started.
			if (null != this.modules)
				foreach (var module in this.modules.Where(m => null != m))
					try
					{
						// Each module has its own try block, so one failing module marks
						// modulesInError but does not stop the rest from starting.
						if (IsModuleOperational(module, true))
						{
							// Start the module.
							module.Start();

							// Additional checks if module starting successfully support task queue processing.
							try
							{
								// Task queue registration happens only after Start succeeds. A
								// failure here is logged separately and leaves the module started.
								if (module is Common.ApplicationTaskQueue.IUsesTaskQueue)
								{
									// Checked again because a module with no configuration can be
									// operational, and its queues are then not registered.
									if (module.Configuration?.Enabled == true)
										(module as Common.ApplicationTaskQueue.IUsesTaskQueue).RegisterTaskQueues();
								}
							}
							catch (Exception e)
							{
								// This flag sets the application's reported health; nothing in
								// StartApplication clears it.
								this.modulesInError = true;

								// Log an event log event
								SysUtils.ReportErrorToEventLog(
									this.EventSourceIdentifier,
									e);
							}
						}
					}
					catch (Exception e)
					{
						// Catches failures from Start itself; the module is left as is and the
						// loop continues.
						this.modulesInError = true;

						// Log an event log event
						SysUtils.ReportErrorToEventLog(
							this.EventSourceIdentifier,
							e);
					}
		}

		/// <summary>
		/// Override this method to implement the actual vault application initialization.
		/// </summary>
		/// <param name="vault">The vault we're associated against.</param>
		/// <remarks>
		/// This is invoked when the vault application object becomes attached to a vault. 
		/// This is typically when the owning server is started, or when the application is installed to a vault.  
		/// When the vault is detached, use <see cref="UninitializeImpl(Vault)"/> to release resources.
		/// </remarks>
		protected override void InitializeImpl(Vault vault)
		{
			// Cleared at the start of each initialization so a Reload can recover a healthy
			// status.
			this.modulesInError = false;

			// Load the modules.
			this.modules = LoadModules(vault)
				.ToList();

			// Proceed with base implementation.
			base.InitializeImpl(vault);

			// Order matters: configuration objects must be filled before validation and module
			// initialization, because IsModuleOperational reads module.Configuration.
			this.PopulateModuleConfigurationObjects(vault);

			// Validate our metadata structure.
			var result = this.ValidateModuleMetadataStructure(vault);

			// Log any validation errors.
			this.ReportModuleMetadataStructureValidationErrors(vault, result);

			// Proceed with module initialization.
			foreach (var module in this.modules.Where(m => IsModuleOperational(m, false)))
			{
				// With all the config stuff resolved, we're ready to initialize the module
				module.Initialize(vault);

				// Register the module with the task queue resolver.
				this.TaskQueueResolver?.Include(module);
			}

			// Prepare our validation result.
			ValidationResultForValidation moduleValidationResult = new ValidationResultForValidation();
			// The finally block runs even if ValidateModules throws. Any errors found then raise a
			// ModuleValidationException, which replaces the original exception.
			try
			{
				// Validate the modules.
				((IModuleConfigurationValidation)this.MetadataStructureValidator)
					.ValidateModules(vault, new List<IModule>(this.modules), moduleValidationResult);
			}
			finally
			{
				// If module validation has errors, log and throw.
				if (moduleValidationResult.SearchResults.ErrorModules.Any())
				{
					// Set before throwing so the Error health status holds even though
					// initialization aborts.
					this.modulesInError = true;

					// The names of the failing modules are listed comma-separated in the startup
					// failure message.
					var s = string.Join(", ", moduleValidationResult.SearchResults.ErrorModules);
					// Modules were already initialized above; throwing here does not undo that.
					throw new Common.ModuleValidationException(
						string.Format(
							Resources.TextResources.ModuleStartupFailed,
							s
							),
						moduleValidationResult.SearchResults.ErrorModules);
				}
			}
		}

		/// <summary>
		/// Override this method to implement the actual vault application uninitialization.
		/// </summary>
		/// <param name="vault">The vault we're associated against.</param>
		/// <remarks>
		/// This is invoked when the vault application object becomes detached from a vault. 
		/// </remarks>
		protected override void UninitializeImpl(Vault vault)
		{
			// Every operational module is stopped before any is uninitialized, so no module is
			// uninitialized while another is still running.
			if (null != this.modules)
				// Stop the operational modules.
				foreach (var module in this.modules.Where(m => IsModuleOperational(m, false)))
				{
					try
					{
						// A failure is only logged, so the remaining modules still get stopped.
						module.Stop();
					}
					catch (Exception e)
					{
						// Handle exceptions when stopping this module separately.
						SysUtils.ReportErrorToEventLog(this.EventSourceIdentifier, e);
					}
				}

			// Operational status is tested again here; a module whose configuration changed in
			// between may be skipped.
			if (null != this.modules)
				// Uninitialize the operational modules.
				foreach (var module in this.modules.Where(m => IsModuleOperational(m, false)))
				{
					try
					{
						// Exceptions are logged per module so the cleanup reaches every module.
						module.Uninitialize();
					}
					catch (Exception e)
					{
						// Handle exceptions when uninitializing this module separately.
						SysUtils.ReportErrorToEventLog(this.EventSourceIdentifier, e);
					}
				}

			// The list is cleared but not nulled, so later lookups find nothing until the next
			// InitializeImpl.
			if (null != this.modules)
				this.modules.Clear();

			// Proceed with base implementation.
			base.UninitializeImpl(vault);
		}

		/// <summary>
		/// Validates our metadata structure.
		/// </summary>
		protected virtual Configuration.ValidationResultBase ValidateModuleMetadataStructure(Vault vault)
		{
			// Prepare our validation result.
			ValidationResultBase result = new ValidationResultForValidation();
			// Tracks assemblies whose types have already been validated, so an assembly holding
			// several modules is scanned only once.
			HashSet<string> assemblyNamesChecked = new HashSet<string>();
			// The application's own assembly is seeded here, so modules defined inside it get only
			// the per-module check, not a scan of every type.
			assemblyNamesChecked.Add(this.GetType().Assembly.FullName);

			// Go through all available modules.
			foreach (var m in this.modules)
				if (IsModuleOperational(m, false))
				{
					// Validate each module.
					this.MetadataStructureValidator.ValidateItem(
						vault,
						m.GetType().FullName,
						m,
						result,
						null,
						this.ValidationRecursionLimit);

					// For dynamically loaded modules, we need to resolve both assemblies so that we can resolve permission sets for our expression.
					if (assemblyNamesChecked.Add(m.GetType().Assembly.FullName))
						foreach (var t in m.GetType().Assembly.GetLoadableTypes())
							this.MetadataStructureValidator.ValidateItem(
								vault,
								t.FullName,
								t,
								result,
								new[] { this.GetType().Assembly, m.GetType().Assembly },
								this.ValidationRecursionLimit);
				}

			// Errors are collected, not thrown; the caller decides whether to report them.
			return result;
		}

		/// <summary>
		/// Populates <see cref="IModuleConfigurationOwner"/> objects provided by connected modules.
		/// </summary>
		/// <param name="vault">The vault connection.</param>
		protected virtual void PopulateModuleConfigurationObjects(Vault vault)
		{
			// The product is not in a licensed state.
			// Do not continue.
			if (null != this.License
				&& !MFUtils.IsValidLicenseStatus(this.License.LicenseStatus))
				return;

			// Skipped entirely when a license exists and its status is invalid, which leaves
			// modules that need configuration without it.
			foreach (var m in this.modules)
				if (IsModuleOperational(m, false))
					this.PopulateConfigurationObjects(vault, m);
		}

		/// <summary>
		/// Reports any metadata structure validation errors to the windows event log.
		/// </summary>
		/// <param name="vault">The vault connection.</param>
		/// <param name="result">The validation results to check and possibly report on.</param>
		protected virtual void ReportModuleMetadataStructureValidationErrors(Vault vault, ValidationResultBase result)
		{
			// Only the concrete result type carries search details; any other result type is
			// silently not reported.
			if (result is ValidationResultForValidation validationResult)
			{
				// Only errors on items marked required are reported; a null Required counts as not
				// required.
				var errors = validationResult.SearchResults.Details
					.Where(detail => detail.Error && detail.Required.HasValue && detail.Required.Value)
					.ToList();
				// Nothing is logged when there are no required errors.
				if (errors.Count > 0)
				{
					// Serialized as indented JSON so the details stay readable in the event log.
					var messageText = JsonConvert.SerializeObject(errors, Formatting.Indented);
					// This goes to the event log only; initialization is not stopped.
					SysUtils.ReportErrorToEventLog(
						$"Module validation failed:\nVault: {vault.Name}\nApplication: {ApplicationDefinition.Name}\nApplication GUID: {ApplicationDefinition.Guid}\nDetails:\n{messageText}");
				}
			}
		}

		/// <summary>
		/// Reloads the VAF application.
		/// </summary>
		/// <param name="vault">The vault connection to use.</param>
		/// <remarks>This triggers unload of all modules, and reloading of new versions of all modules as needed.</remarks>
		protected virtual void Reload(Vault vault)
		{
			// The finally block restarts task management and the application even if
			// reinitialization throws, so the status always ends as Running.
			try
			{
				// The status changes before each phase so that AssertApplicationInStableState can
				// detect a reload in progress.
				this.applicationRunningStatus = ApplicationRunningStatus.Uninitializing;
				this.UninitializeImpl(vault);
				this.applicationRunningStatus = ApplicationRunningStatus.Initializing;
				this.InitializeImpl(vault);
			}
			finally
			{
				// The task manager must exist before StartApplication, because modules register
				// their task queues while starting.
				this.InitializeTaskManager();
				this.applicationRunningStatus = ApplicationRunningStatus.Running;
				this.StartApplication();
				// Processing starts last, after every module has registered its queues.
				this.StartTaskQueueProcessing();
			}
		}

		/// <summary>
		/// The current task queue manager. May be null.
		/// </summary>
		public Common.ApplicationTaskQueue.TaskQueueManager TaskQueueManager { get; protected set; }

		/// <inheritdoc />
		protected override void InitializeTaskManager()
		{
			// The base task manager is set up first, then the task queue manager.
			base.InitializeTaskManager();
			// This can leave TaskQueueManager null on older servers; callers must handle that.
			this.InitializeTaskQueueManager();
		}

		/// <summary>
		/// Initializes the task queue infrastructure.
		/// </summary>
		protected virtual void InitializeTaskQueueManager()
		{
			// Prepare the task queueing infrastructure (where available).
			var serverVersion = this.PermanentVault.GetServerVersionOfVault();
			// From this server version onward, the native queueing is used without checking
			// feature flags.
			if (serverVersion.IsAtleast(20, 4, 8954))
			{
				// The native task queueing is available. Use it.
				this.TaskQueueManager = new Common.ApplicationTaskQueue.TaskQueueManager(this.PermanentVault, 30, true);
			}
			else
			{
				// Check whether the required feature flags are enabled.
				bool taskQueue = FlaggedFeatureHelper.AckMode(
						serverVersion.Display,
						"f4063_TaskQueue",
						@"\Server\FeatureFlags");
				// Both flags are read before either is checked, so the log message below can
				// report both values.
				bool broadcastChannel = FlaggedFeatureHelper.AckMode(
						serverVersion.Display,
						"f4063_BroadcastChannel",
						@"\Server\FeatureFlags");
				// Both flags are required. If either is off, only an info message is logged and
				// TaskQueueManager keeps its previous value.
				if (!taskQueue || !broadcastChannel)
				{
					// The log message includes both flag values, so it shows which flag is
					// missing.
					SysUtils.ReportInfoToEventLog(string.Format(Resources.TextResources.ApplicationTaskQueueFeatureNotEnabled, taskQueue, broadcastChannel));
					// This is not treated as an error; modulesInError is unchanged.
					return;
				}

                // Same settings as the native branch; the two branches differ only in how
                // availability is decided.
                this.TaskQueueManager = new Common.ApplicationTaskQueue.TaskQueueManager(this.PermanentVault, 30, true);
            }
		}
	}
}
