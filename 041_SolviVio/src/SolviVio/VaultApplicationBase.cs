using System;
using System.Globalization;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SolviVio.MetadataCache;
using SolviVio.Common;
using SolviVio.Common.ApplicationTaskQueue;

namespace SolviVio
{
	/// <summary>
	/// Base of all vault application classes in the framework.
	/// Every vault application is started in its own process and a vault application class should exist for every vault that is to be connected.
	/// This class can be used as base class for the developer's implementation class, but developers should rather use a specialized base class for their vault applications (e.g. VaultApplicationBase).
	/// This class provides the basic functionalities to connect to the vault and allows the vault application to register event handlers that are implemented in the same class that inherits from this base class.
	/// </summary>
	public class VaultApplicationBase
		: MethodSource, IVaultApplication
	{
		/// <summary>
		/// Defines if the initial metadata structure load operation for this application has already been performed.
		/// </summary>
		protected bool InitialLoadComplete { get; set; } = false;
		/// <summary>
		/// A permanent reference to the vault object the vault application is running on.
		/// </summary>
		public virtual MFilesAPI.Vault PermanentVault { get; protected set; }

		/// <summary>
		/// Resolver for task queue processing, containing information on how to execute an application task that is found in a task queue.
		/// </summary>
		protected AppTasks.TaskQueueResolver TaskQueueResolver { get; set; }

		/// <summary>
		/// The M-Files application task manager now responsible for orchestrating queue processing.
		/// </summary>
		public AppTasks.TaskManager TaskManager { get; protected set; }

		/// <summary>
		/// Special identifier to make this application's event log entries identifiable as being caused by this application (GUID).
		/// </summary>
		protected string eventSourceIdentifier = null;

		/// <summary>
		/// Defines the handler used for configuration storage.
		/// </summary>
		public virtual SolviVio.Configuration.IConfigurationStorage ConfigurationStorage { get; protected set; }

		/// <summary>
		/// Defines the handler used for validating the metadata structure.
		/// </summary>
		public virtual SolviVio.Configuration.IMetadataStructureValidator MetadataStructureValidator { get; protected set; }

		/// <summary>
		/// Defines the tracer tool used for execution tracing.
		/// </summary>
		public virtual IExecutionTrace ExecutionTracer { get; protected set; }

		/// <summary>
		/// The background operation manager.
		/// </summary>
		[Obsolete("This has been deprecated. Additional details can be found here: 'https://developer.example/Frameworks/Vault-Application-Framework/Multi-Server-Mode/'.")]
		public virtual BackgroundOperationManager BackgroundOperations { get; protected set; } = null;

		/// <summary>
		/// Writer for updating application status information in an availability group online instance.
		/// </summary>
		[Obsolete("AvailabilityGroupStatusWriter is no longer needed and should not be used.")]
		protected MultiserverMode.AvailabilityGroupStatusWriter AvailabilityGroupStatusWriter { get; set; } = null;

		/// <summary>
		/// The result of the metadata structure validation after uninitialization.
		/// This value is null if validation has not yet been performed using the current connection,
		/// and you should consider its value invalid if a new metadata structure has been loaded.
		/// </summary>
		public virtual Configuration.ValidationResultBase MetadataStructureValidationResult { get; protected set; } = null;

		#region Helper properties

		/// <summary>
		/// Application definition containing information such as the application name, version number and unique identifier.
		/// </summary>
		public virtual ApplicationDefinition ApplicationDefinition
		{
			get
			{
				// Just return the static instance
				return ApplicationDefinition.Instance;
			}
		}

		/// <summary>
		/// Defines if a specific vault application should use Windows Event Log or custom application-based Event Source as event log target.
		/// Extending classes should override this and use their own heuristics to decide whether logging should happen to an own application-based Event Source or to the Windows Event Log.
		/// 
		/// The framework currently defaults to writing everything to Windows Event Log (property returns constant SysUtils.DefaultEventSourceIdentifier), but this may change in the future.
		/// </summary>
		public virtual string EventSourceIdentifier
		{
			get
			{
				if (String.IsNullOrEmpty(eventSourceIdentifier))
				{
					return SysUtils.DefaultEventSourceIdentifier;
				}

				return eventSourceIdentifier;
			}

			protected set
			{
				eventSourceIdentifier = value;
			}
		}

		#endregion Helper properties

		/// <summary>
		/// Event handler methods
		/// </summary>
		protected Dictionary<MFilesAPI.MFEventHandlerType, List<IEventHandlerMethodInfo>> eventHandlerMethods = new Dictionary<MFilesAPI.MFEventHandlerType, List<IEventHandlerMethodInfo>>();

		/// <summary>
		/// Vault extension methods
		/// </summary>
		protected Dictionary<String, IVaultExtensionMethodInfo> vaultExtensionMethods = new Dictionary<String, IVaultExtensionMethodInfo>();

		/// <summary>
		/// All the vault extension methods the server will invoke (not only the ones this application implements)
		/// </summary>
		protected List<string> unusedVaultExtensionNames = new List<string>();

		/// <summary>
		/// Vault anonymous extension methods
		/// </summary>
		protected Dictionary<String, IVaultExtensionMethodInfo> anonymousMethods = new Dictionary<String, IVaultExtensionMethodInfo>();

		/// <summary>
		/// All the vault anonymous extension methods the server will invoke (not only the ones this application implements)
		/// </summary>
		protected List<string> unusedAnonymousMethodNames = new List<string>();

		/// <summary>
		/// State action and state conditions methods by state and attribute
		/// </summary>
		protected Dictionary<int, Dictionary<StateAttribute.AttributeType, List<IStateMethodInfo>>> stateMethods = new Dictionary<int, Dictionary<StateAttribute.AttributeType, List<IStateMethodInfo>>>();

		/// <summary>
		/// Automatic state transition triggers by state transition
		/// </summary>
		protected Dictionary<int, List<IStateTransitionMethodInfo>> stateTransitionMethods = new Dictionary<int, List<IStateTransitionMethodInfo>>();

		/// <summary>
		/// Custom property value of automatic numbering of a property by type
		/// </summary>
		protected Dictionary<int, Dictionary<PropertyAttribute.AttributeType, List<IPropertyMethodInfo>>> propertyMethods = new Dictionary<int, Dictionary<PropertyAttribute.AttributeType, List<IPropertyMethodInfo>>>();

		/// <summary>The maximum recursion limit to use when validating the metadata structure.</summary>
		protected int ValidationRecursionLimit { get; set; } = 20;

		/// <summary>
		/// Helper class that provides convenient accessor methods for events into the logging scopes, which FluentVault sets.
		/// </summary>
		protected Core.ScriptEventScopeLogger LogContextHelper { get; set; } = new Core.ScriptEventScopeLogger();

		/// <summary>
		/// Defines a server-side event handler that implements all vault extension methods
		/// </summary>
		bool hasVaultExtensionMethodEventHandlerProxy = true;

		/// <summary>
		/// The maximum time that the framework waits for finishing all the background operations in the initialization phase.
		/// </summary>
		[Obsolete("This has been deprecated. Additional details can be found here: 'https://developer.example/Frameworks/Vault-Application-Framework/Multi-Server-Mode/'.")]
		protected System.TimeSpan MaxTimeToWaitBackgroundOperationsAtUninitialization = System.TimeSpan.FromSeconds(20.0);

		/// <summary>
        /// Flag for determining whether or not to kill the process when an exception happens in StartOperations.
        /// Defaults to true to prevent potential multiple calls of StartOperations etc. by default and the way M-Files handles these exceptions.
        /// Developers can override this, instead of catching exceptions within StartOperations, since issues in StartOperations should be solved in the context of the entire application.
        /// If killing the process should be prevented, this needs to be set to false.
        /// 
        /// NOTE: Uncatched exceptions in StartOperations will cause MFServer to call StartOperations multiple times in the same process, since the server does not know that vault applications of this framework usually act completely differently if ran in same process and restarting in same process does not work because application state would need to be cleaned first, if the framework did not run separate processes for each vault application already.
        /// </summary>
        protected bool KillProcessOnStartOperationsException { get; set; } = true;

		#region Constructors

		/// <summary>
		/// Default constructor
		/// </summary>
		public VaultApplicationBase()
		{
			// Set initial application running status
			applicationRunningStatus = ApplicationRunningStatus.Uninitialized;
		} // VaultApplicationBase

		#endregion Constructors

		/// <summary>
		/// Creates the new server environment that can be used as a base for creating new environment objects.
		/// </summary>
		/// <returns>Environment, which can be passed to vault application methods.</returns>
		public virtual ScriptEnvironment NewEnvironment()
		{
			ScriptEnvironment env = new ScriptEnvironment();

			// Return the script environment
			return env;
		}

		/// <summary>
		/// Resets the culture of the thread to vault session's culture if it is provided.
		/// Otherwise resets it to the culture of the application. (now en-US)
		/// 
		/// Culture of the thread defines what numbers, currencies and date formats are accepted by the thread.
		/// i.e. currency value of "100,123," would be valid in Germany but invalid in UK.
		/// 
		/// This method is called before Run() and ExecuteVaultExtensionMethod() in order to make sure that the 
		/// incorrect culture isn't applied during M-Files Web environment (this coming from FluentVault as FluentVault
		/// creates anonymous SessionInfo based on cookie information)
		/// </summary>
		/// <param name="vault">The current vault, where authorization is valid</param>
		/// <param name="info">Session information structure that contains information about the current transaction</param>
		protected virtual void SetCallingThreadCulture(MFilesAPI.Vault vault, MFilesAPI.SessionInfo info)
		{
			if (info != null && info.ClientCulture != null)
			{
				Thread.CurrentThread.CurrentCulture = new CultureInfo(info.ClientCulture);
				Thread.CurrentThread.CurrentUICulture = new CultureInfo(info.ClientCulture);
			} // if
			else
			{
				Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
				Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
			} // else
		} // SetCallingThreadCulture

		/// <summary>
		/// Run scripts.
		/// </summary>
		/// <param name="environment">Defines general script environment</param>
		/// <returns>Operation result</returns>
		virtual public ScriptResult Run(ScriptEnvironment environment)
		{
			// Frees our reference after use.
			MFilesAPI.Vault localVault = null;
			IDisposable loggingContext = null;

			// Use try-finally block to acquire and release COM objects.
			try
			{
				// Get the generic metadata environment from the script environment
				Common.EventHandlerEnvironment env = this.GetEventHandlerEnvironment(environment);

				// Store the vault so we can release it after use.
				localVault = env.Vault;

				// Assert that the application is running
				AssertApplicationInStableState(env);

				// Set calling thread culture
				if (env != null)
				{
					this.SetCallingThreadCulture(env.Vault, env.CurrentUserSessionInfo);
				}

				// Set the log context.
				loggingContext = this.LogContextHelper?.SetEventHandlerLogContext(env);

				// Do the actual operation
				ScriptResult scriptResult = _Run(env);

				// Return result
				return scriptResult;
			} // try
			finally
			{
				// If we have a logging context then dispose of it.
				if (null != loggingContext)
				{
					loggingContext.Dispose();
				}

				// Release environment params
				environment.ReleaseComObjects();

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // Run

		/// <summary>
		/// Run the custom (extension) method
		/// </summary>
		/// <param name="environment">Defines general script environment</param>
		/// <returns>Operation result</returns>
		virtual public ScriptResult ExecuteVaultExtensionMethod(ScriptEnvironment environment)
		{
			// Frees our reference after use.
			MFilesAPI.Vault localVault = null;
			IDisposable loggingContext = null;

			// Use try-finally block to acquire and release COM objects.
			try
			{
				// Get the generic metadata environment from the script environment
				Common.EventHandlerEnvironment env = this.GetEventHandlerEnvironment(environment);

				// Store the vault so we can release it after use.
				localVault = env.Vault;

				// Assert that the application is running
				AssertApplicationInStableState(env);

				// Set calling thread culture
				if (env != null)
				{
					this.SetCallingThreadCulture(env.Vault, env.CurrentUserSessionInfo);
				}

				// Set the log context.
				loggingContext = this.LogContextHelper?.SetExtensionMethodLogContext(env);

				// Do the actual operation
				ScriptResult scriptResult = new ScriptResult();

				// Check that the extension exists
				IVaultExtensionMethodInfo methodInfo = null;
				if (vaultExtensionMethods.TryGetValue(env.VaultExtensionMethodName, out methodInfo) == true)
				{
					// Check that the user identity is valid
					if (methodInfo.VaultUserIdentity == Core.EventHandlerVaultUserIdentity.User &&
					   ((env.Vault.SessionInfo.UserID != env.CurrentUserID) && (env.MasterTransactionID.Value == env.CurrentTransactionID.Value)))
					{
						throw new Exception("The extension method \"" + env.VaultExtensionMethodName + "\" did not" +
						" receive a vault session for the current user (User ID: " + env.CurrentUserID.ToString() + ").");
					}

					// Execute the method
					string output = "";
					// Output that is empty or whitespace leaves VaultExtensionMethodOutput unset
					// on the result.
					output = methodInfo.Execute(env, ExecutionTracer);
					if (!String.IsNullOrWhiteSpace(output))
					{
						scriptResult.VaultExtensionMethodOutput = output;
					} // if
				} // if
				else
				{
					// An unknown method name always throws, unlike the anonymous path below, which
					// returns an empty result.
					throw new Exception("Extension method \"$" + env.VaultExtensionMethodName + "\" not found.");
				} // else

				// Return result
				return scriptResult;
			} // try
			finally
			{
				// If we have a logging context then dispose of it.
				if (null != loggingContext)
				{
					loggingContext.Dispose();
				}

				// Release environment params
				environment.ReleaseComObjects();

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // ExecuteExtensionMethod

		/// <summary>
		/// Run anonymous vault extension methods
		/// </summary>
		/// <param name="environment">Defines general script environment</param>
		/// <returns>Operation result</returns>
		virtual public ScriptResult ExecuteAnonymousVaultExtensionMethod(ScriptEnvironment environment)
		{
			// Frees our reference after use.
			MFilesAPI.Vault localVault = null;
			IDisposable loggingContext = null;

			// Use try-finally block to acquire and release COM objects.
			try
			{
				// Get the generic metadata environment from the script environment
				Common.EventHandlerEnvironment env = this.GetEventHandlerEnvironment(environment);

				// Store the vault so we can release it after use.
				localVault = env.Vault;

				// Assert that the application is running
				AssertApplicationInStableState(env);

				// Set calling thread culture
				if (env != null)
				{
					this.SetCallingThreadCulture(env.Vault, env.CurrentUserSessionInfo);
				}

				// Set the log context.
				loggingContext = this.LogContextHelper?.SetExtensionMethodLogContext(env);

				// Do the actual operation
				ScriptResult scriptResult = new ScriptResult();

				// Check that the extension exists
				IVaultExtensionMethodInfo methodInfo = null;
				// On servers without anonymous method support, or for an unknown name, an empty
				// result is returned instead of an error.
				if (IsAnonymousExtensionMethodSupported(env.Vault) && anonymousMethods.TryGetValue(env.VaultExtensionMethodName, out methodInfo) == true)
				{
					// Execute the method
					AnonymousExtensionMethodResult result = methodInfo.ExecuteAnonymous(env, ExecutionTracer);
					if (result != null)
					{
						scriptResult.VaultAnonymousExtensionMethodOutput = result;
					} // if
				} // if

				// Return result
				return scriptResult;
			} // try
			finally
			{
				// If we have a logging context then dispose of it.
				if (null != loggingContext)
				{
					loggingContext.Dispose();
				}

				// Release environment params
				environment.ReleaseComObjects();

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // ExecuteAnonymousVaultExtensionMethod

		/// <summary>
		/// Run the state action.
		/// </summary>
		/// <param name="environment">Defines general script environment</param>
		virtual public void RunStateAction(ScriptEnvironment environment)
		{
			// Frees our reference after use.
			MFilesAPI.Vault localVault = null;
			IDisposable loggingContext = null;

			// Use try-finally block to acquire and release COM objects.
			try
			{
				// Get the generic metadata environment from the script environment
				Common.StateEnvironment env = this.GetStateEnvironment(environment);

				// Store the vault so we can release it after use.
				localVault = env.Vault;

				// Assert that the application is running
				AssertApplicationInStableState(env);

				// Set calling thread culture
				if (env != null)
				{
					this.SetCallingThreadCulture(env.Vault, env.CurrentUserSessionInfo);
				}

				// Set the log context.
				loggingContext = this.LogContextHelper?.SetStateActionLogContext(env);

				// Check that the state has an action
				if (stateMethods.ContainsKey(env.StateID) &&
					stateMethods[env.StateID].ContainsKey(StateAttribute.AttributeType.StateAction))
				{
					// Execute the actions
					foreach (IStateMethodInfo stateInfo in stateMethods[env.StateID][StateAttribute.AttributeType.StateAction])
					{
						stateInfo.RunAction(env, ExecutionTracer);
					} // foreach
				} // if
			} // try
			finally
			{
				// If we have a logging context then dispose of it.
				if (null != loggingContext)
				{
					loggingContext.Dispose();
				}

				// Release environment params
				environment.ReleaseComObjects();

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // RunStateAction

		/// <summary>
		/// Evaluate state transitions
		/// </summary>
		/// <param name="environment">Defines general script environment</param>
		/// <returns>Operation result</returns>
		virtual public ScriptResult EvaluateAutomaticStateTransitionTrigger(ScriptEnvironment environment)
		{
			// Frees our reference after use.
			MFilesAPI.Vault localVault = null;
			IDisposable loggingContext = null;

			// Use try-finally block to acquire and release COM objects.
			try
			{
				// Get the generic metadata environment from the script environment
				Common.StateTransitionEnvironment env = this.GetStateTransitionEnvironment(environment);

				// Store the vault so we can release it after use.
				localVault = env.Vault;

				// Assert that the application is running
				AssertApplicationInStableState(env);

				// Set calling thread culture
				if (env != null)
				{
					this.SetCallingThreadCulture(env.Vault, env.CurrentUserSessionInfo);
				}

				// Set the log context.
				loggingContext = this.LogContextHelper?.SetTransitionLogContext(env);

				// Create the result object
				ScriptResult result = new ScriptResult();
				// The defaults mean no automatic transition and no target state (-1) when no
				// handler produces a valid result.
				result.AllowAutomaticStateTransition = false;
				result.NextStateID = -1;

				// Check that the transition has handlers
				if (stateTransitionMethods.ContainsKey(env.StateTransitionID))
				{
					// Store results from methods
					bool allowAutomaticStateTransition = false;
					int nextStateId = -1;

					// Go through methods
					foreach (IStateTransitionMethodInfo stateInfo in stateTransitionMethods[env.StateTransitionID])
					{
						// Check result validity
						if (stateInfo.EvaluateAutomaticStateTransitionTrigger(env, ExecutionTracer, out allowAutomaticStateTransition, out nextStateId) == true)
						{
							// Store values
							result.AllowAutomaticStateTransition = allowAutomaticStateTransition;
							// Each valid result overwrites the previous one. The first handler
							// that allows the transition stops the loop; otherwise the last valid
							// refusal is returned.
							result.NextStateID = nextStateId;

							// Check if the transition is allowed
							if (allowAutomaticStateTransition == true)
							{
								// No need to check the rest as at least one method allows the transition
								break;
							} // if
						} // if
					} // foreach
				} // if

				// Return the result
				return result;
			} // try
			finally
			{
				// If we have a logging context then dispose of it.
				if (null != loggingContext)
				{
					loggingContext.Dispose();
				}

				// Release environment params
				environment.ReleaseComObjects();

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // EvaluateAutomaticStateTransitionTrigger

		/// <summary>
		/// Evaluate state pre-conditions
		/// </summary>
		/// <param name="environment">Defines general script environment</param>
		/// <returns>Operation result</returns>
		virtual public ScriptResult EvaluateStatePreConditions(ScriptEnvironment environment)
		{
			// Frees our reference after use.
			MFilesAPI.Vault localVault = null;
			IDisposable loggingContext = null;

			// Use try-finally block to acquire and release COM objects.
			try
			{
				// Get the generic metadata environment from the script environment
				Common.StateEnvironment env = this.GetStateEnvironment(environment);

				// Store the vault so we can release it after use.
				localVault = env.Vault;

				// Assert that the application is running
				AssertApplicationInStableState(env);

				// Set calling thread culture
				if (env != null)
				{
					this.SetCallingThreadCulture(env.Vault, env.CurrentUserSessionInfo);
				}

				// Set the log context.
				loggingContext = this.LogContextHelper?.SetStatePreConditionLogContext(env);

				// Create the result object
				ScriptResult result = new ScriptResult();
				// Conditions pass by default when no handler exists or none returns a valid
				// result.
				result.ConditionsOK = true;
				result.Message = "";

				// Check that the state has a pre-condition
				if (stateMethods.ContainsKey(env.StateID) &&
					stateMethods[env.StateID].ContainsKey(StateAttribute.AttributeType.StatePreConditions))
				{
					// Store results from methods
					bool conditionsOK = true;
					string message = "";

					// Go through methods
					foreach (IStateMethodInfo stateInfo in stateMethods[env.StateID][StateAttribute.AttributeType.StatePreConditions])
					{
						// Check result validity
						if (stateInfo.EvaluatePreConditions(env, ExecutionTracer, out conditionsOK, out message) == true)
						{
							// Store values
							result.ConditionsOK = conditionsOK;
							// The first failing handler stops the loop, so its message is the one
							// that is returned.
							result.Message = message;

							// Check if the conditions are okay
							if (conditionsOK == false)
							{
								// No need to check rest
								break;
							} // if
						} // if
					} // foreach
				} // if

				// Return the result
				return result;
			} // try
			finally
			{
				// If we have a logging context then dispose of it.
				if (null != loggingContext)
				{
					loggingContext.Dispose();
				}

				// Release environment params
				environment.ReleaseComObjects();

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // EvaluateStatePreConditions

		/// <summary>
		/// Evaluate state post-conditions
		/// </summary>
		/// <param name="environment">Defines general script environment</param>
		/// <returns>Operation result</returns>
		virtual public ScriptResult EvaluateStatePostConditions(ScriptEnvironment environment)
		{
			// Frees our reference after use.
			MFilesAPI.Vault localVault = null;
			IDisposable loggingContext = null;

			// Use try-finally block to acquire and release COM objects.
			try
			{
				// Get the generic metadata environment from the script environment
				Common.StateEnvironment env = this.GetStateEnvironment(environment);

				// Store the vault so we can release it after use.
				localVault = env.Vault;

				// Assert that the application is running
				AssertApplicationInStableState(env);

				// Set calling thread culture
				if (env != null)
				{
					this.SetCallingThreadCulture(env.Vault, env.CurrentUserSessionInfo);
				}

				// Set the log context.
				loggingContext = this.LogContextHelper?.SetStatePostConditionLogContext(env);

				// Create the result object
				ScriptResult result = new ScriptResult();
				result.ConditionsOK = true;
				result.Message = "";

				// Check that the state has a post-condition
				if (stateMethods.ContainsKey(env.StateID) &&
					stateMethods[env.StateID].ContainsKey(StateAttribute.AttributeType.StatePostConditions))
				{
					// Store results from methods
					bool conditionsOK = false;
					string message = "";

					// Go through methods
					foreach (IStateMethodInfo stateInfo in stateMethods[env.StateID][StateAttribute.AttributeType.StatePostConditions])
					{
						// Check result validity
						if (stateInfo.EvaluatePostConditions(env, ExecutionTracer, out conditionsOK, out message) == true)
						{
							// Store values
							result.ConditionsOK = conditionsOK;
							// The same rule applies as for preconditions: the first failure wins,
							// and otherwise the last valid result stands.
							result.Message = message;

							// Check if the conditions are okay
							if (conditionsOK == false)
							{
								// No need to check rest
								break;
							} // if
						} // if
					} // foreach
				} // if

				// Return the result
				return result;
			} // try
			finally
			{
				// If we have a logging context then dispose of it.
				if (null != loggingContext)
				{
					loggingContext.Dispose();
				}

				// Release environment params
				environment.ReleaseComObjects();

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // EvaluateStatePostConditions

		/// <summary>
		/// Validate property value
		/// </summary>
		/// <param name="environment">Defines general script environment</param>
		/// <returns>Operation result</returns>
		virtual public ScriptResult ValidatePropertyValue(ScriptEnvironment environment)
		{
			// Frees our reference after use.
			MFilesAPI.Vault localVault = null;
			IDisposable loggingContext = null;

			// Use try-finally block to acquire and release COM objects.
			try
			{
				// Get the generic metadata environment from the script environment
				Common.PropertyEnvironment env = this.GetPropertyEnvironment(environment);

				// Store the vault so we can release it after use.
				localVault = env.Vault;

				// Assert that the application is running
				AssertApplicationInStableState(env);

				// Set calling thread culture
				if (env != null)
				{
					this.SetCallingThreadCulture(env.Vault, env.CurrentUserSessionInfo);
				}

				// Set the log context.
				loggingContext = this.LogContextHelper?.SetPropertyValidationLogContext(env);

				// Create the result object
				ScriptResult result = new ScriptResult();
				// Validation passes by default when no handler applies.
				result.ValidationOK = true;
				result.Message = "";

				// Check that the property has validation
				if (propertyMethods.ContainsKey(env.PropertyDefinition.ID) &&
					propertyMethods[env.PropertyDefinition.ID].ContainsKey(PropertyAttribute.AttributeType.PropertyValueValidation))
				{
					// Store results from methods
					bool validationOK = true;
					string message = "";

					// Go through methods
					foreach (IPropertyMethodInfo propertyInfo in propertyMethods[env.PropertyDefinition.ID][PropertyAttribute.AttributeType.PropertyValueValidation])
					{
						// Check result validity
						if (propertyInfo.Validate(env, ExecutionTracer, out validationOK, out message) == true)
						{
							// Store values
							result.ValidationOK = validationOK;
							result.Message = message;

							// Check if the validation went okay
							if (validationOK == false)
							{
								// No need to check rest
								break;
							} // if
						} // if
					} // foreach
				} // if

				// Return the result
				return result;
			} // try
			finally
			{
				// If we have a logging context then dispose of it.
				if (null != loggingContext)
				{
					loggingContext.Dispose();
				}

				// Release environment params
				environment.ReleaseComObjects();

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // ValidatePropertyValue

		/// <summary>
		/// Get automatic number for a property
		/// </summary>
		/// <param name="environment">Defines general script environment</param>
		/// <returns>Operation result</returns>
		virtual public MFilesAPI.TypedValue GetPropertyAutomaticNumber(ScriptEnvironment environment)
		{
			// Frees our reference after use.
			MFilesAPI.Vault localVault = null;
			IDisposable loggingContext = null;

			// Use try-finally block to acquire and release COM objects.
			try
			{
				// Get the generic metadata environment from the script environment
				Common.PropertyEnvironment env = this.GetPropertyEnvironment(environment);

				// Store the vault so we can release it after use.
				localVault = env.Vault;

				// Assert that the application is running
				AssertApplicationInStableState(env);

				// Set calling thread culture
				if (env != null)
				{
					this.SetCallingThreadCulture(env.Vault, env.CurrentUserSessionInfo);
				}

				// Set the log context.
				loggingContext = this.LogContextHelper?.SetAutoNumberPropertyLogContext(env);

				// Create the result object
				MFilesAPI.TypedValue result = new MFilesAPI.TypedValue();
				// The result starts from the current value, or from a typed null for the
				// property's data type, so the server always receives a value.
				if (env.PropertyValue != null && env.PropertyValue.Value != null)
				{
					result = env.PropertyValue.Value;
				} // if
				else
				{
					result.SetValueToNULL(env.PropertyDefinition.DataType);
				} // else

				// Check that the property has automatic numbering
				if (propertyMethods.ContainsKey(env.PropertyDefinition.ID) &&
					propertyMethods[env.PropertyDefinition.ID].ContainsKey(PropertyAttribute.AttributeType.PropertyAutomaticNumbering))
				{
					// Go through methods
					foreach (IPropertyMethodInfo propertyInfo in propertyMethods[env.PropertyDefinition.ID][PropertyAttribute.AttributeType.PropertyAutomaticNumbering])
					{
						// Check response validity
						MFilesAPI.TypedValue retValue = null;
						if (propertyInfo.GetAutomaticNumber(env, ExecutionTracer, out retValue) == true)
						{
							if (retValue != null)
							{
								// The first handler that returns true decides the value. A null
								// value from that handler becomes a typed null rather than keeping
								// the current value.
								result = retValue;
								break;
							} // if
							else
							{
								result.SetValueToNULL(env.PropertyDefinition.DataType);
								break;
							} // else
						} // if
					} // foreach
				} // if

				// Return the result
				return result;
			} // try
			finally
			{
				// If we have a logging context then dispose of it.
				if (null != loggingContext)
				{
					loggingContext.Dispose();
				}

				// Release environment params
				environment.ReleaseComObjects();

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // GetPropertyAutomaticNumber

		/// <summary>
		/// Get custom property value for a property
		/// </summary>
		/// <param name="environment">Defines general script environment</param>
		/// <returns>Operation result</returns>
		virtual public MFilesAPI.TypedValue GetPropertyCustomValue(ScriptEnvironment environment)
		{
			// Frees our reference after use.
			MFilesAPI.Vault localVault = null;
			IDisposable loggingContext = null;

			// Use try-finally block to acquire and release COM objects.
			try
			{
				// Get the generic metadata environment from the script environment
				Common.PropertyEnvironment env = this.GetPropertyEnvironment(environment);

				// Store the vault so we can release it after use.
				localVault = env.Vault;

				// Assert that the application is running
				AssertApplicationInStableState(env);

				// Set calling thread culture
				if (env != null)
				{
					this.SetCallingThreadCulture(env.Vault, env.CurrentUserSessionInfo);
				}

				// Set the log context.
				loggingContext = this.LogContextHelper?.SetCustomPropertyValueLogContext(env);

				// Create the result object
				MFilesAPI.TypedValue result = new MFilesAPI.TypedValue();
				if (env.PropertyValue != null && env.PropertyValue.Value != null)
				{
					result = env.PropertyValue.Value;
				} // if
				else
				{
					result.SetValueToNULL(env.PropertyDefinition.DataType);
				} // else

				// Check that the property has a custom value
				if (propertyMethods.ContainsKey(env.PropertyDefinition.ID) &&
					propertyMethods[env.PropertyDefinition.ID].ContainsKey(PropertyAttribute.AttributeType.PropertyCustomValue))
				{
					// Go through methods
					foreach (IPropertyMethodInfo propertyInfo in propertyMethods[env.PropertyDefinition.ID][PropertyAttribute.AttributeType.PropertyCustomValue])
					{
						// Check response validity
						MFilesAPI.TypedValue retValue = null;
						if (propertyInfo.GetCustomValue(env, ExecutionTracer, out retValue) == true)
						{
							if (retValue != null)
							{
								// The same first-valid-handler rule applies as for automatic
								// numbering.
								result = retValue;
								break;
							} // if
							else
							{
								result.SetValueToNULL(env.PropertyDefinition.DataType);
								break;
							} // else
						} // if
					} // foreach
				} // if

				// Return the result
				return result;
			} // try
			finally
			{
				// If we have a logging context then dispose of it.
				if (null != loggingContext)
				{
					loggingContext.Dispose();
				}

				// Release environment params
				environment.ReleaseComObjects();

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // GetPropertyCustomValue

		/// <summary>
		/// A function for debugging that runs an event handler
		/// </summary>
		/// <param name="env">Generic environment</param>
		/// <param name="currentTransactionID">Defines current transaction</param>
		/// <param name="parentTransactionID">Defines parent of the current transaction</param>
		/// <param name="eventHandlerName">Event handler's name</param>
		/// <returns>Operation result</returns>
		private ScriptResult _DebugRun(Common.EventHandlerEnvironment env, string currentTransactionID, string parentTransactionID, string eventHandlerName)
		{
			return _Run(env);
		} // _DebugRun

		/// <summary>
		/// A worker function to run an event handler
		/// </summary>
		/// <param name="env">Generic environment</param>
		/// <returns>Operation result</returns>
		private ScriptResult _Run(Common.EventHandlerEnvironment env)
		{
			// Initialize the result
			ScriptResult result = new ScriptResult();

			// Check is it a workflow event and a type extension method
			if (env.Type != MFilesAPI.MFEventHandlerType.MFEventHandlerVaultExtensionMethod &&
				env.Type != MFilesAPI.MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod)
			{
				// Look for the event handler
				if (eventHandlerMethods.ContainsKey(env.Type) == true)
				{
					// Execute the event handler
					try
					{
						// Handlers run in priority order. A ScriptCancellationException stops the
						// remaining handlers and is returned as a cancelled result with its
						// message.
						foreach (IEventHandlerMethodInfo info in eventHandlerMethods[env.Type])
						{
							info.Execute(env, ExecutionTracer);
						} // foreach
					} // try
					catch (ScriptCancellationException ex)
					{
						result.ScriptCancelled = true;
						result.Message = ex.Message;
					} // catch
				} // if
			} // if
			// Else it's a type extension method
			else
			{
				// Check that the extension exists
				IVaultExtensionMethodInfo methodInfo = null;
				// On the extension method path, the first input parameter carries the method
				// filter name. With no parameters, an empty result is returned.
				if (env.InputParams.Count > 0 && vaultExtensionMethods.TryGetValue(env.InputParams[0], out methodInfo) == true)
				{
					// Execute the method
					String output = "";
					output = methodInfo.Execute(env, this.ExecutionTracer);
					if (!String.IsNullOrWhiteSpace(output))
					{
						result.VaultExtensionMethodOutput = output;
					} // if
				} // if
			} // else

			return result;
		} // _Run

		/// <summary>
		/// Install the vault application to an M-Files vault.
		/// </summary>
		/// <param name="vaultSrc">Corresponding vault object</param>
		virtual public void Install(MFilesAPI.Vault vaultSrc)
		{
			// Frees our reference after use.
			MFilesAPI.Vault localVault = null;

			// Use try-finally block to acquire and release COM objects.
			try
			{
				// Get the vault as local vault reference
				localVault = ConvertToLocalVault(vaultSrc, false);

				// Use the given vault as permanent vault
				PermanentVault = localVault;

				// Create main handlers
				ConfigurationStorage = CreateConfigurationStorage();
				MetadataStructureValidator = CreateMetadataStructureValidator();
				ExecutionTracer = CreateExecutionTracer();

				// Install/reinstall the application
				InstallApplication(localVault);
			} // try
			finally
			{
				// Release the vault object references
				if (vaultSrc != null)
				{
					Marshal.ReleaseComObject(vaultSrc);
				} // if

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // Install

		/// <summary>
		/// Uninstall the application.
		/// </summary>
		/// <param name="vaultSrc">Corresponding vault object</param>
		virtual public void Uninstall(MFilesAPI.Vault vaultSrc)
		{
			// Frees our reference after use.
			MFilesAPI.Vault localVault = null;

			// Use try-finally block to acquire and release COM objects.
			try
			{
				// Get the vault as local vault reference
				localVault = ConvertToLocalVault(vaultSrc, false);

				// Uninstall the application
				UninstallApplication(localVault);

				// Preserve the execution order of event handlers
				MFilesAPI.EventHandlers eventHandlers = localVault.ManagementOperations.GetEventHandlers();
				// The current execution order is saved before this application's proxies are
				// removed. This lets a later install put them back in the same position among the
				// other handlers.
				GetEventHandlerExecutionOrderPreserver()?.SaveExecutionOrder(localVault, GetEventHandlerPrefix(), eventHandlers);

				// Remove the extension methods
				MFilesAPI.EventHandlers newEventHandlers = new MFilesAPI.EventHandlers();
				foreach (MFilesAPI.EventHandler eventHandler in eventHandlers)
				{
					// Check if it was not defined by this vault application
					if (EventHandlerBelongsToThisVaultApplication(eventHandler) == false &&
						(eventHandler.EventType != MFilesAPI.MFEventHandlerType.MFEventHandlerVaultExtensionMethod &&
						 eventHandler.EventType != MFilesAPI.MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod ||
						 IsGeneratedAutomatically(eventHandler.VBScript) == false))
					{
						// Add the event handler to the collection
						newEventHandlers.Add(-1, eventHandler);
					} // if
				} // foreach

				// Save updates
				localVault.ManagementOperations.SetEventHandlers(newEventHandlers);

				// Remove possible delegate script generated for every event handler
				ClearAutomaticallyGeneratedScripts(localVault);
			} // try
			catch (Exception ex)
			{
				// Uninstall errors are logged and not rethrown, so a failing step still lets the
				// finally block release the COM references.
				SysUtils.ReportErrorToEventLog(this.EventSourceIdentifier, ex);
			} // catch
			finally
			{
				// Release the vault object references
				if (vaultSrc != null)
				{
					Marshal.ReleaseComObject(vaultSrc);
				} // if

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // Uninstall

		/// <summary>
		/// Application license connection.
		/// </summary>
		protected IApplicationLicense License { get;  set; } = null;

		/// <summary>
		/// Set the new license value to the vault application. Normally called by the server.
		/// </summary>
		/// <param name="license">License</param>
		virtual public void SetApplicationLicense(string license)
		{
			// Check for null
			if (License != null)
			{
				// Load the new license
				License.Load(license, PermanentVault, true);
			} // if
		} // SetApplicationLicense

		/// <summary>
		/// Authentication data
		/// </summary>
		protected string AuthenticationData { get; set; } = null;

		/// <summary>
		/// Set the new authentication data to the vault application. Normally called by the server.
		/// </summary>
		/// <param name="authenticationData">Data that can be used for authentication</param>
		virtual public void SetAuthenticationData(string authenticationData)
		{
			// Store value
			AuthenticationData = authenticationData;
		} // SetAuthenticationData

		/// <summary>
		/// Fetch license details. Normally called by the server.
		/// </summary>
		/// <param name="newlicense">Whether new license is tested 'true' or currently active license 'false'</param>
		/// <param name="license">License text</param>
		/// <returns>License details as string</returns>
		virtual public string GetApplicationLicenseDetails(bool newlicense, string license)
		{
			// Check for null
			if (License == null)
			{
				// Without a license object, no license is required, and the status is always
				// reported as OK.
				return Resources.TextResources.LicenseNoLicenseNeeded;
			} // if

			// Check if we are testing new license
			if (newlicense)
			{
				return TryNewLicense(license).ToString();
			} // if
			else
			{
				return License.ToString();
			} // else
		} // GetApplicationLicenseDetails

		/// <summary>
		/// Fetch license status. Normally called by the server.
		/// </summary>
		/// <param name="newlicense">Whether new license is tested 'true' or currently active license 'false'</param>
		/// <param name="license">License text</param>
		/// <returns>License status</returns>
		virtual public MFilesAPI.MFApplicationLicenseStatus GetApplicationLicenseStatus(bool newlicense, string license)
		{
			// Check for null
			if (License == null)
			{
				return MFilesAPI.MFApplicationLicenseStatus.MFApplicationLicenseStatusOK;
			} // if

			// Check if we are requested to check a new license
			if (newlicense)
			{
				// Load the new
				return TryNewLicense(license).LicenseStatus;
			} // if
			else
			{
				// Return the currently used
				return License.LicenseStatus;
			} // else
		} // GetApplicationLicenseStatus


		/// <summary>
		/// To notify the vault application about a vault-related event.
		/// </summary>
		/// <param name="action">Notification id (defined by the caller)</param>
		/// <param name="data">Notification body (defined by the caller)</param>
		virtual public void VaultActionNotification(string action, string data)
		{
			// Derived classes can implement something
		} // VaultActionNotification

		/// <summary>
		/// Defines if the vault application supports anonymous vault extension methods
		/// </summary>
		/// <param name="vault">Defines the vault</param>
		virtual public bool AnonymousExtensionMethodsSupported(MFilesAPI.Vault vault)
		{
			return IsAnonymousExtensionMethodSupported(vault);
		} // AnonymousExtensionMethodsSupported

		/// <summary>
		/// Try the new license and if it is new then return it
		/// </summary>
		/// <param name="license">New license text</param>
		/// <returns>New test license object</returns>
		private IApplicationLicense TryNewLicense(string license)
		{
			// Check for changes
			if (trialLicenseSource != license)
			{
				trialLicenseSource = license;
				// The clone is loaded without activation, so testing a license never replaces the
				// active one. The same text returns the cached trial.
				trialLicense = License.Clone() as IApplicationLicense;
				trialLicense.Load(license, PermanentVault, false);
			} // if

			// Return reference
			return trialLicense;
		} // TryNewLicense

		/// <summary>
		/// Source defining the trial license.
		/// </summary>
		private string trialLicenseSource = null;

		/// <summary>
		/// Trial license.
		/// </summary>
		private IApplicationLicense trialLicense = null;

		/// <summary>
		/// Namespace to use for availability group connections.
		/// </summary>
		public const string MultiserverHealthStatusNamespace = "M-Files.Multisever.AG.Status";

		/// <summary>The admin configurations manager - provides access to named admin configurations.</summary>
		protected AdminConfigurations.AdminConfigurationManager AdminConfigurationsManager { get; private set; } = null;

		private void GetAndSetServerLicense(MFilesAPI.Vault vault)
		{
			// Check versions
			MFilesAPI.MFilesVersion version = vault.GetServerVersionOfVault();
			// The server license status is requested only when the vault's server version passes
			// one of these two version checks.
			if (MFUtils.IsAtleast(version, 11, 3, 4330, 110) || MFUtils.IsAtleast(version, 12, -1, -1, -1))
			{
				License.ServerLicense = vault.GetServerLicenseStatus();
			}
		}

		/// <summary>
		/// Initialize the vault application using M-Files vault object.
		/// </summary>
		/// <param name="vaultSrc">Corresponding vault object</param>
		virtual public void Initialize(MFilesAPI.Vault vaultSrc)
		{
			// Set the vault identifier for SysUtils.
			// Without this operation, the SysUtils.Report... operations
			// do not work properly and may cause e.g. vault application crash
			// in case some COM integrations are used.
			SysUtils.SetVaultIdentifier(vaultSrc);

			// Store the COM reference for future use
			MFilesAPI.Vault localVault = null;

			// Wrapped try-catch-finally block is used to release possible COM references
			try
			{
				// Get the vault as local vault reference
				localVault = ConvertToLocalVault(vaultSrc, false);

				// Get license status
				if (License != null)
				{
					// The server license is read before initialization and only when the
					// application has a license object.
					GetAndSetServerLicense(localVault);
				}

				// Notify that we are initializing
				applicationRunningStatus = ApplicationRunningStatus.Initializing;

				// Create main handlers (so they can be modified before initialization)
				ConfigurationStorage = CreateConfigurationStorage();
				MetadataStructureValidator = CreateMetadataStructureValidator();
				ExecutionTracer = CreateExecutionTracer();
				BackgroundOperations = CreateBackgroundOperationsManager(localVault.Name);

				// First make sure everything is uninitialized
				try
				{
					// Uninitialize the application
					UninitializeImpl(localVault);

					// Populate configuration members with information
					PopulateConfigurationObjectsAndValidate(localVault);

					// The information is complete, do the rest of the initialization
					InitializeImpl(localVault);

					// The application is initialized
					// Let the derived class to do anything
					InitializeApplication(localVault);
				} // try
				catch (Exception ex)
				{
					// The error is logged and then rethrown, so the server still sees the failure.
					// InitialLoadComplete stays false.
					SysUtils.ReportErrorToEventLog(EventSourceIdentifier, ex);

					// Report initial load as failed
					InitialLoadComplete = false;

					// Get server environment exception
					throw;
				} // catch

				// Application was loaded without problems
				InitialLoadComplete = true;
			} // try
			finally
			{
				// Release the references to vault objects
				if (vaultSrc != null)
				{
					Marshal.ReleaseComObject(vaultSrc);
				} // if

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				localVault = null;
			} // finally
		} // Initialize

		/// <summary>
		/// Do the actual population and validate the vault structure.
		/// </summary>
		/// <param name="vault">The vault.</param>
		protected void PopulateConfigurationObjectsAndValidate(MFilesAPI.Vault vault)
		{
			// Do the info population
			PopulateConfigurationObjects(vault);

			// Validate the metadata structure and report any errors found.
			MetadataStructureValidationResult = ValidateMetadataStructure(vault);
			// The result is stored before reporting, so a failed report still leaves the result
			// available.
			ReportMetadataStructureValidationErrors(vault, MetadataStructureValidationResult);
		} // method PopulateConfigurationObjectsAndValidate

		/// <summary>
		/// Validates the metadata structure.
		/// Returns an object containing the results.
		/// </summary>
		/// <param name="vault">The vault.</param>
		/// <returns>The results of the validation.</returns>
		protected virtual Configuration.ValidationResultBase ValidateMetadataStructure(MFilesAPI.Vault vault)
		{
			// Keep note of the results.
			var results = new Configuration.ValidationResultForValidation();

			// Validate the applictaion (this class).
			// This will also find metadata structure items in referenced assemblies.
			this.MetadataStructureValidator.ValidateItem(vault, this.GetType().FullName, this, results, null, this.ValidationRecursionLimit);

			// Find all types in the assembly that are not compiler-generated or nested.
			// Validate these types (will catch configuration sets, etc).
			var assemblyTypes = this.GetType().Assembly.GetLoadableTypes()
				.Where(nt => !nt.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false)
					&& !nt.IsNested);
			// Compiler-generated and nested types are excluded, so each top-level type is
			// validated once.
			foreach (var type in assemblyTypes)
			{
				// Validate the type.
				this.MetadataStructureValidator.ValidateItem(vault, type.FullName, type, results, null, this.ValidationRecursionLimit);
			}

			// Return the results.
			return results;
		} // method ValidateMetadataStructure

		/// <summary>
		/// Start operations.
		/// </summary>
		/// <param name="vaultPersistent">Vault object</param>
		virtual public void StartOperations(MFilesAPI.Vault vaultPersistent)
		{
			try
			{
				//The passed vault parameter is already connected and authenticated
				//by the M-Files Server and provides an access with zero or very limited overhead.
				//Vault as the first parameter to the StartOperations method call should be
				//preferred over any other means to connect to the vault objects
				//whenever possible

				// Convert the vault to a local vault
				this.PermanentVault = ConvertToLocalVault(vaultPersistent, true);

				// Look for configurations and create a manager (do this in the startup operation due to MFilesAPI.Vault dependency injection).
				if (this is AdminConfigurations.IUsesAdminConfigurations adminConfigurationsUsingApplication)
				{
					// Create and initialize the manager.
					this.AdminConfigurationsManager = this.CreateAdminConfigurationManager();
					// The manager is created here rather than at initialization because it depends
					// on the permanent vault set just above.
					adminConfigurationsUsingApplication.InitializeAdminConfigurations(this.AdminConfigurationsManager);
				}

				// Reset the transaction controller.
				this.transactionController = null;

				// If the task manager is supported then initialize it.
				this.InitializeTaskManager();

				// Initialize the application
				this.StartApplication();

				// Register the task queues of applications that use them
				if (this is IUsesTaskQueue taskQueueUsingApplication)
				{
					// Queues are registered after StartApplication, so the derived application can
					// set up state that its queues depend on first.
					taskQueueUsingApplication.RegisterTaskQueues();
				}

				// Application is running
				this.applicationRunningStatus = ApplicationRunningStatus.Running;

				// Let the derived classes do more stuff if needed.
				this.StartTaskQueueProcessing();

				//Write a log message (to expose the information about the started app)
				var startupMsg = string.Format(Resources.TextResources.StartupMessage,
					Common.ApplicationDefinition.Name,
					PermanentVault.GetGUID(),
					Process.GetCurrentProcess().Id);
				SysUtils.ReportInfoToEventLog(this.EventSourceIdentifier, startupMsg);
			} // try
			catch (Exception ex)
			{
				if (this.KillProcessOnStartOperationsException)
				{
					SysUtils.ReportErrorToEventLog(this.EventSourceIdentifier, "StartOperations() failed. Killing the process to prevent multiple calls.", ex);

					// Kill the process in a separate task
					Task.Run((Action)(() =>
					{
						Process.GetCurrentProcess().Kill();
					}));
				} // if
				else
				{
					SysUtils.ReportWarningToEventLog(this.EventSourceIdentifier, "StartOperations() failed. MFServer may try to call it again.", ex);
					// Rethrowing lets the server see the failure, and the server may call
					// StartOperations again in the same process.
					throw;
				} // else
			} // catch
			finally
			{
				// Release the vault reference
				if (vaultPersistent != null)
				{
					Marshal.ReleaseComObject(vaultPersistent);
				} // if

				// We don't need to release the permanentVault reference as we are asked to
				// release only the temporary reference that is coming from the MFServer.
			} // finally
		} // StartOperations

		/// <summary>
		/// Application installation (placeholder)
		/// </summary>
		/// <param name="vault">Vault object</param>
		virtual protected void InstallApplication(MFilesAPI.Vault vault)
		{
			// Nothing to do
		} // InstallApplication

		/// <summary>
		/// Initialization operations (placeholder)
		/// </summary>
		/// <param name="vault">Vault object</param>
		virtual protected void InitializeApplication(MFilesAPI.Vault vault)
		{
			// Nothing to do
		} // InitializeApplication

		/// <summary>
		/// Initializes the task queue resolver instnace.
		/// </summary>
		protected virtual void InitializeTaskQueueResolver()
		{
			// A new resolver is built on every initialization. UninitializeImpl sets it to null,
			// so the previous registrations are dropped.
			this.TaskQueueResolver = new AppTasks.TaskQueueResolver();
			this.TaskQueueResolver.Include(this);
		}

		/// <summary>
		/// Breaking change starting in VAF 24.7!
		/// No error handling should be performed in this method; all errors that occur
		/// should naturally bubble up to core VAF code. Prior models had error handling and used
		/// the event log to record errors. This model succeeds but continues to record errors in the
		/// event log. An error handler is still in place, just now in the core FV.ScheduleProcessAppTasks
		/// extension method.
		/// </summary>
		/// <returns></returns>
		protected virtual AppTasks.TaskManager CreateTaskManager()
		{
			return new AppTasks.TaskManager(
				this.GetType().Namespace,
				this.PermanentVault,
				this.GetTransactionRunner());
		}

		/// <summary>
		/// Breaking change starting in VAF 24.7!
		/// No error handling should be performed in this method; all errors that occur
		/// should naturally bubble up to core VAF code. Prior models had error handling and used
		/// the event log to record errors. This model succeeds but continues to record errors in the
		/// event log. An error handler is still in place, just now in the core FV.ScheduleProcessAppTasks
		/// extension method.
		/// </summary>
		protected virtual void InitializeTaskManager()
		{
			// Is the task manager supported (has the M-Files EXE dependency been met)?
			if (AppTasks.TaskManager.IsSupported(this.PermanentVault))
			{
				// Is it supported?  Create the instance.
				this.TaskManager = this.CreateTaskManager();

				// Register the handlers
				this.TaskQueueResolver?.RegisterAll(this.TaskManager);

				// Attach the status helper.
				AppTasks.TaskStatusHelper.Attach(this.TaskManager);
			}
			else if (null != this.TaskQueueResolver && this.TaskQueueResolver.GetQueues().Length > 0)
			{
				// We can't support it; have we got queues registered?
				// In which case that should be an error.
				// Nothing else should be required as the task manager remains null which should not
				// cause any failures elsewhere.
				SysUtils.ReportErrorToEventLog("The application requires support for tasks. Please upgrade to M-Files 20.4 or later.");
			}
		}

		/// <summary>
		/// Breaking change starting in VAF 24.7!
		/// No error handling should be performed in this method; all errors that occur
		/// should naturally bubble up to core VAF code. Prior models had error handling and used
		/// the event log to record errors. This model succeeds but continues to record errors in the
		/// event log. An error handler is still in place, just now in the core FV.ScheduleProcessAppTasks
		/// extension method.
		/// </summary>
		protected virtual bool StartTaskQueueProcessing()
		{
			// We won't do anything if we are:
			// a) not using processing (processing interval is zero)
			// b) not using queues (we can't do anything without at least one queue)
			if (this.TaskManager != null)
			{
				if(TaskManager.ProcessingInterval != System.TimeSpan.Zero)
				{ 
					// Processing starts only when an interval is set and at least one queue
					// exists. Otherwise the method returns false.
					if(TaskManager.GetQueueIds().Length > 0)
					{
						TaskManager.StartProcessing();

					// Returns true once processing has been started for the registered queues.
					return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Do not use this method.
		/// This component is no longer needed and should not be
		/// activated.
		/// </summary>
		/// <param name="vault">Optional vault to get the VAF/M-Files Server connection file from.
		/// If not passed then falls back to vault used in StartOperations.</param>
		[Obsolete("AvailabilityGroupStatusWriter is no longer needed and should not be used.")]
		protected virtual void InitializeAvailabilityGroupStatusWriter(MFilesAPI.Vault vault = null)
		{
			// No operation in the normal case.
			// By default we are not using AG Writer.
			return;
		} // InitializeAvailabilityGroupStatusWriter

		/// <summary>
		/// Start application (placeholder)
		/// </summary>
		protected virtual void StartApplication()
		{
			// Nothing to do
		} // StartApplication

		/// <summary>
		/// Uninitialization operations (placeholder)
		/// </summary>
		/// <param name="vault">Vault object</param>
		virtual protected void UninitializeApplication(MFilesAPI.Vault vault)
		{
			// Nothing to do
		} // UninitializeApplication

		/// <summary>
		/// Uninstallation operations for the application (placeholder)
		/// </summary>
		/// <param name="vault">Vault object</param>
		virtual protected void UninstallApplication(MFilesAPI.Vault vault)
		{
			// Nothing to do
		} // UninstallApplication


		/// <summary>
		/// Uninitialize the application.
		/// </summary>
		/// <param name="vaultSrc">Vault object</param>
		virtual public void Uninitialize(MFilesAPI.Vault vaultSrc)
		{
			// Store the COM reference for future use
			MFilesAPI.Vault localVault = null;

			// Wrapped try-finally block is used to release possible COM references
			try
			{
				// Tell the status to the derived classes and application-internal logic
				applicationRunningStatus = ApplicationRunningStatus.Uninitializing;

				// Cancel all the still in progress background operations.
				BackgroundOperations?.CancelAll();

				// Prepare for shutdown.
				this.TaskManager?.ShutdownAsync();

				// Get the vault as local vault reference
				localVault = ConvertToLocalVault(vaultSrc, false);

				// Allow the derived application to do its thing.
				UninitializeApplication(localVault);

				// Dispose the background operations.
				this.DisposeBackgroundOperations();

				// If we are using the admin configuration manager then dispose it.
				this.AdminConfigurationsManager?.Dispose();

				// Release configuration storages, remove event handler methods, etc.
				UninitializeImpl(localVault);

				// Update the uninitiaization status
				applicationRunningStatus = ApplicationRunningStatus.Uninitialized;
			} // try
			finally
			{
				// Release the references to vault objects
				if (vaultSrc != null)
				{
					// The server's reference is released here. PermanentVault is released and
					// cleared right after, so any later use of PermanentVault sees null.
					Marshal.ReleaseComObject(vaultSrc);
				} // if

				// Release the local vault reference.
				ReleaseLocalVaultComReference(localVault);
				// The permanent wrapper's inner reference is released only when it is a metadata
				// cache vault. A plain vault reference is only dropped.
				ReleaseLocalVaultComReference(PermanentVault);
				localVault = null;
				PermanentVault = null;
			} // finally
		} // Uninitialize

		/// <summary>
		/// Dispose the object of the background operations.
		/// </summary>
        [Obsolete("This has been deprecated. Additional details can be found here: 'https://developer.example/Frameworks/Vault-Application-Framework/Multi-Server-Mode/'.")]
        private void DisposeBackgroundOperations()
		{
			// Check if it is already released
			if (this.BackgroundOperations == null)
			{
				return;
			} // if

			// Give the background operations a chance to complete in a timely fashion
			this.BackgroundOperations.CancelAllAndWaitForFinish(MaxTimeToWaitBackgroundOperationsAtUninitialization);

			// Dispose the object
			this.BackgroundOperations.Dispose();
			this.BackgroundOperations = null;
		} // DisposeBackgroundOperations

		/// <summary>
		/// Releases any COM reference the passed vault has,
		/// if it is a MetadataCacheVault.
		/// </summary>
		/// <param name="localVault">The COM object to release.</param>
		private void ReleaseLocalVaultComReference(MFilesAPI.Vault localVault)
		{
			// Check that it is a metadata structure cache wrapped vault.
			var wrappedVault = localVault as MetadataCacheVault;
			if (null != wrappedVault)
			{
				// Release the appropriate COM object.
				if (null != wrappedVault.InnerVault)
				{
					Marshal.ReleaseComObject(wrappedVault.InnerVault);
				} // if
			} // if
		} // ReleaseLocalVaultComReference

		/// <summary>
		/// Uninitialize the application.
		/// </summary>
		/// <param name="vault">Vault object</param>
		virtual protected void UninitializeImpl(MFilesAPI.Vault vault)
		{
			// Release resolver.
			this.TaskQueueResolver = null;

			// Clear out the task manager.
			AppTasks.TaskManager taskManager = this.TaskManager;
			if (null != taskManager)
			{
				// Shutdown is given up to 15 seconds. Queues still present after that are only
				// reported in the event log, and uninitialization continues.
				if (false == taskManager.ShutdownAsync().Wait(TimeSpan.FromSeconds(15)))
				{
					var queues = taskManager.GetQueueIds();
					if (queues.Length > 0)
					{
						// The queue ids are joined with new lines and appended directly after the
						// colon. The first id therefore appears on the same line as the message
						// text.
						var sb = "The following task queues did not shutdown in a timely manner:";
						SysUtils.ReportToEventLog(sb + string.Join(Environment.NewLine, queues), EventLogEntryType.Warning);
					}
				}

				// Dispose of the task manager.
				taskManager.ShutdownAsync().ContinueWith(t =>
				{
					// Disposal waits for shutdown to complete in a continuation, so this method
					// does not block on it any further.
					taskManager.Dispose();
				});

				// Dispose of the task manager and release all references.
				this.TaskManager = null;
			}

			// Clear the list of event handler methods.
			if (null != eventHandlerMethods)
			{
				eventHandlerMethods.Clear();
			} // if

			// Clear the list of vault extension methods.
			if (null != vaultExtensionMethods)
			{
				vaultExtensionMethods.Clear();
			} // if

			// Clear the list of vault extension methods.
			if (null != unusedVaultExtensionNames)
			{
				unusedVaultExtensionNames.Clear();
			} // if

			// Clear the list of anonymous vault extension methods.
			if (null != anonymousMethods)
			{
				anonymousMethods.Clear();
			} // if

			// Clear the list of vault extension methods.
			if (null != unusedAnonymousMethodNames)
			{
				unusedAnonymousMethodNames.Clear();
			} // if

			// Clear the list of state action methods.
			if (null != stateMethods)
			{
				stateMethods.Clear();
			} // if

			// Clear the list of state transition methods.
			if (null != stateTransitionMethods)
			{
				stateTransitionMethods.Clear();
			} // if

			// Clear the list of property methods.
			if (null != propertyMethods)
			{
				propertyMethods.Clear();
			} // if
		} // UninitializeImpl

		/// <summary>
		/// Initialize the application.
		/// </summary>
		/// <param name="vault">Vault object</param>
		virtual protected void InitializeImpl(MFilesAPI.Vault vault)
		{
			// Load handler methods
			LoadHandlerMethods(vault);

			// Remove possible generated script remains
			ClearAutomaticallyGeneratedScripts(vault);

			// Install delegates for all registered handlers
			InstallHandlerDelegateScripts(vault);

			// Initialize the task queue resolver.
			InitializeTaskQueueResolver();
		} // InitializeImpl

		/// <summary>
		/// Do the actual population. Main concern is that we are ensuring vault structure
		/// validation is performed.
		/// </summary>
		protected virtual void PopulateConfigurationObjects(MFilesAPI.Vault vault)
		{
			// Start with VaultApplicationBase to get the process going
			PopulateConfigurationObjects(vault, this);
		} // PopulateConfigurationObjects

		/// <summary>Reports the results of the metadata structure validation.
		/// This implementation logs to the event log if any errors are thrown for required properties.</summary>
		protected virtual void ReportMetadataStructureValidationErrors(MFilesAPI.Vault vault, Configuration.ValidationResultBase result)
		{
			// Get the required invalid properties.
			// Are the results known?
			if (result is Configuration.ValidationResultForValidation validationResults)
			{
				// We want the detail items that have errors against them and are required.
				var detailsInError = validationResults.SearchResults.Details
					.Where((detail) => detail.Error && detail.Required == true)
					.ToList();

				// If there were items
				if (detailsInError.Count > 0)
				{
					// Serialize to JSON.
					var json = JsonConvert.SerializeObject(detailsInError, Formatting.Indented);

					// Record in event log.
					SysUtils.ReportErrorToEventLog(string.Format(Resources.TextResources.VaultStructureVerificationFailedException,
						vault.Name,
						Common.ApplicationDefinition.Name,
						Common.ApplicationDefinition.Guid,
						json));
				}
			} // if
		} // ReportMetadataStructureValidationErrors

		/// <summary>
		/// Do the actual population.
		/// </summary>
		protected virtual void PopulateConfigurationObjects(MFilesAPI.Vault vault, object hostObject)
		{
			// Go through all fields
			{
				// Get all fields
				FieldInfo[] fieldInfos = hostObject.GetType().GetFields(
					 BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);

				// Check each fields
				foreach (FieldInfo info in fieldInfos)
				{
					// Check all attributes
					foreach (MFConfigurationAttribute attr in info.GetCustomAttributes(typeof(MFConfigurationAttribute)))
					{
						// Get members
						Type attributeType = attr.GetType();
						// Load is called generically with the field's declared type. Its result
						// replaces the field value, and static fields are read with a null
						// instance.
						MethodInfo method = attributeType.GetMethod("Load").MakeGenericMethod(info.FieldType);
						object currentValue = info.GetValue(info.IsStatic ? null : hostObject);

						// Load configuration
						object res = method.Invoke(attr, new object[] { (object)vault, currentValue, this.ConfigurationStorage });

						// Set the result
						info.SetValue(hostObject, res);
					} // foreach
				} // foreach
			} // Fields

			// Check autoproperties
			{
				// Get all properties
				PropertyInfo[] propertyInfos = hostObject.GetType().GetProperties(
					 BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);

				// Check each property
				foreach (PropertyInfo info in propertyInfos)
				{
					// Check all attributes
					foreach (MFConfigurationAttribute attr in info.GetCustomAttributes(typeof(MFConfigurationAttribute)))
					{
						// Get members
						Type attributeType = attr.GetType();
						MethodInfo method = attributeType.GetMethod("Load").MakeGenericMethod(info.PropertyType);
						// Static properties are read with a null instance; the getter decides
						// whether the property is static.
						object currentValue = info.GetValue(info.GetGetMethod(true).IsStatic ? null : hostObject);

						// Load configuration
						object res = method.Invoke(attr, new object[] { (object)vault, currentValue, this.ConfigurationStorage });

						// Set the result
						info.SetValue(hostObject, res);
					} // foreach
				} // foreach
			} // Properties
		} // PopulateConfigurationObjects

		/// <summary>
		/// Install the event handler delegates and post-conditions, pre-conditions and action methods
		/// </summary>
		/// <param name="vault">Vault object</param>
		protected virtual void InstallHandlerDelegateScripts(MFilesAPI.Vault vault)
		{
			// Install main event handlers
			InstallEventHandlerAndVaultExtensionMethodDelegateScripts(vault);

			// Install state and transition event handlers
			InstallStateAndStateTransitionHandlerDelegateScripts(vault);

			// Install property event handlers
			InstallPropertyHandlerDelegateScripts(vault);
		} // InstallHandlerDelegateScripts

		/// <summary>
		/// Install the event handler delegates and vault extension methods
		/// </summary>
		/// <param name="vault">Vault object</param>
		protected virtual void InstallEventHandlerAndVaultExtensionMethodDelegateScripts(MFilesAPI.Vault vault)
		{
			// Remove duplicates
			HashSet<MFilesAPI.MFEventHandlerType> handlersToAdd = new HashSet<MFilesAPI.MFEventHandlerType>();

			// Create event handlers for those event types that are not server-wide
			foreach (MFilesAPI.MFEventHandlerType type in eventHandlerMethods.Keys)
			{
				// The None type is never installed as a proxy.
				if (type != MFilesAPI.MFEventHandlerType.MFEventHandlerNone)
				{
					handlersToAdd.Add(type);
				} // if
			} // foreach

			// Create the vault extension method event handler also for the vault server-wide event type
			hasVaultExtensionMethodEventHandlerProxy = vaultExtensionMethods.Count > 0 ||
				this is IUsesVaultExtensionMethods;
			// The shared proxy is also kept for applications that add methods at runtime, even
			// when no methods are registered yet.
			if (hasVaultExtensionMethodEventHandlerProxy)
			{
				handlersToAdd.Add(MFilesAPI.MFEventHandlerType.MFEventHandlerVaultExtensionMethod);
			} // if

			// Go through current server-wide event handlers and compare them to the currently active event handlers
			// Remove unnecessary ones and add missing ones
			MFilesAPI.EventHandlers eventHandlers = vault.ManagementOperations.GetEventHandlers();

			// Go through current event handlers
			Dictionary<MFilesAPI.MFEventHandlerType, List<MFilesAPI.EventHandler>> combinedEventHandlers = new Dictionary<MFilesAPI.MFEventHandlerType, List<MFilesAPI.EventHandler>>();
			HashSet<string> filtersToAdd = new HashSet<string>();
			HashSet<string> anonymousFiltersToAdd = new HashSet<string>();
			bool saveEventHandlers = false;
			Dictionary<Tuple<MFilesAPI.MFEventHandlerType, string, string>, MFilesAPI.EventHandler> existingEventHandlers = new Dictionary<Tuple<MFilesAPI.MFEventHandlerType, string, string>, MFilesAPI.EventHandler>();
			foreach (MFilesAPI.EventHandler eventHandler in eventHandlers)
			{
				// Index every existing handler by event type, description and script text. When
				// two handlers share all three, the later one wins. The lookups further down reuse
				// an existing handler only when all three match exactly.
				existingEventHandlers[new Tuple<MFilesAPI.MFEventHandlerType, string, string>(eventHandler.EventType, eventHandler.Description, eventHandler.VBScript)] = eventHandler;

				// First check if the event handler was defined by this vault application
				bool belongsToThisApplication = this.EventHandlerBelongsToThisVaultApplication(eventHandler);

				// Unused vault extension methods needs to be removed
				if (belongsToThisApplication == false &&
					(eventHandler.EventType == MFilesAPI.MFEventHandlerType.MFEventHandlerVaultExtensionMethod &&
					 unusedVaultExtensionNames.Contains(eventHandler.Description) == true ||
					 eventHandler.EventType == MFilesAPI.MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod &&
					 unusedAnonymousMethodNames.Contains(eventHandler.Description) == true))
				{
					belongsToThisApplication = true;
				} // if

				// If the handler belongs to this application
				if (belongsToThisApplication == false ||
					handlersToAdd.Contains(eventHandler.EventType) == true)
				{
					// Add the handler to the list of combined handlers (that contains all handlers excluding the ones that are being replaced)
					if (combinedEventHandlers.ContainsKey(eventHandler.EventType) == false)
					{
						combinedEventHandlers.Add(eventHandler.EventType, new List<MFilesAPI.EventHandler>());
					} // if

					// Add the event handler
					combinedEventHandlers[eventHandler.EventType].Add(eventHandler);

					// If we found an event handler that belongs to this vault application then we don't
					// need to add a new proxy for it
					if (belongsToThisApplication == true)
					{
						// A matching proxy already exists in the vault, so no new proxy is created
						// for this type. This keeps one proxy per event type across restarts.
						handlersToAdd.Remove(eventHandler.EventType);
					} // if

					// Check if this is a vault extension method
					if (eventHandler.EventType == MFilesAPI.MFEventHandlerType.MFEventHandlerVaultExtensionMethod)
					{
						// Record which extension method filters already have a handler, so the
						// loop below does not add a second per-method proxy for them.
						filtersToAdd.Add(eventHandler.Description);
					} // if
					else if (eventHandler.EventType == MFilesAPI.MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod)
					{
						anonymousFiltersToAdd.Add(eventHandler.Description);
					} // else if
				} // if
			} // foreach

			// Create new event handlers
			foreach (MFilesAPI.MFEventHandlerType type in handlersToAdd)
			{
				// Create the event handler now
				MFilesAPI.EventHandler newHandler = new MFilesAPI.EventHandler();
				newHandler.EventType = type;
				// This name, together with the application GUID inside the script, is what
				// EventHandlerBelongsToThisVaultApplication checks. If the naming scheme changes,
				// existing proxies stop being recognised and duplicates are created.
				newHandler.Description = GetEventHandlerPrefix() + type.ToString();
				newHandler.Active = true;
				newHandler.VBScript = GetEventHandlerDelegateScript(type);

				// Add the event handler to the collection
				if (combinedEventHandlers.ContainsKey(type) == false)
				{
					combinedEventHandlers.Add(type, new List<MFilesAPI.EventHandler>());
				} // if
				combinedEventHandlers[type].Add(newHandler);
				saveEventHandlers = true;
			} // foreach

			// Go through vault extension methods
			foreach (var extension in vaultExtensionMethods)
			{
				if (extension.Value.VaultUserIdentity == Core.EventHandlerVaultUserIdentity.User &&
					extension.Value.HasSeparateEventHandlerProxy == false)
				{
					// A user-identity method needs its own proxy, because the shared proxy does
					// not carry the marker line that requests a user vault session.
					throw new Exception("Extension methods targeting user identity," +
						" must have their own event handler proxy.");
				} // if
				else if (extension.Value.HasSeparateEventHandlerProxy == true &&
					filtersToAdd.Contains(extension.Key) == false)
				{
					MFilesAPI.MFEventHandlerType type = MFilesAPI.MFEventHandlerType.MFEventHandlerVaultExtensionMethod;

					// Create the event handler
					string description = extension.Key;
					string eventHandlerScript = GetVaultExtensionMethodDelegateScript(extension.Key, type);
					if (extension.Value.VaultUserIdentity == Core.EventHandlerVaultUserIdentity.User ||
						extension.Value.VaultUserIdentity == Core.EventHandlerVaultUserIdentity.PreferUser)
					{
						// The marker line becomes part of the script text. The lookup below must
						// compare against this prefixed text, or an existing user-identity proxy
						// would not match and would be recreated on every start.
						eventHandlerScript = "' MFILESAPI_USER_IDENTITY_VAULT\r\n" + eventHandlerScript;
					} // if

					// Don't create the event handler if it has already been defined.
					MFilesAPI.EventHandler newHandler;
					if (existingEventHandlers.TryGetValue(new Tuple<MFilesAPI.MFEventHandlerType, string, string>(type, description, eventHandlerScript), out newHandler) == false)
					{
						newHandler = new MFilesAPI.EventHandler();
						newHandler.EventType = type;
						newHandler.Description = description;
						newHandler.Active = true;
						newHandler.VBScript = eventHandlerScript;
						saveEventHandlers = true;
					} // if

					// Add the filtered event handler to the list of combined handlers
					combinedEventHandlers[type].Add(newHandler);
				} // else if
			} // foreach

			// Create anonymous extension methods proxy event handlers
			if (IsAnonymousExtensionMethodSupported(vault) == true)
			{
				foreach (var anonymous in anonymousMethods)
				{
					if (anonymousFiltersToAdd.Contains(anonymous.Key) == false)
					{
						// Create the event hanlder
						MFilesAPI.MFEventHandlerType type = MFilesAPI.MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod;
						string description = anonymous.Key;
						string eventHandlerScript = this.GetVaultExtensionMethodDelegateScript(anonymous.Key, type);

						// Don't create the event handler if it has already been defined.
						MFilesAPI.EventHandler newHandler;
						if (existingEventHandlers.TryGetValue(new Tuple<MFilesAPI.MFEventHandlerType, string, string>(type, description, eventHandlerScript), out newHandler) == false)
						{
							newHandler = new MFilesAPI.EventHandler();
							newHandler.EventType = type;
							newHandler.Description = description;
							newHandler.Active = true;
							newHandler.VBScript = eventHandlerScript;
							saveEventHandlers = true;
						} // if

						// If we don't have the collection thenwe are creating it.
						if (combinedEventHandlers.ContainsKey(type) == false)
						{
							combinedEventHandlers[type] = new List<MFilesAPI.EventHandler>();
						}

						// Now add the proxy.
						combinedEventHandlers[type].Add(newHandler);
					} // if
				} // foreach
			} // if

			// Restore the execution order of event handlers
			GetEventHandlerExecutionOrderPreserver()?.RestoreExecutionOrder(vault, GetEventHandlerPrefix(), combinedEventHandlers);

			// Create a new EventHandlers object where the order is as follow
			// 1: Event handlers not created by this application
			// 2: Event handlers created by this application
			// 3: Server-wide event handler created by this application (only if needed - that is if there are vault extension methods)
			MFilesAPI.EventHandlers totalHandlers = new MFilesAPI.EventHandlers();

			// Go through all event handlers: From server-wide to user-specific
			foreach (var combinedHandlerGroup in combinedEventHandlers)
			{
				// Go through all event handlers in this group
				foreach (MFilesAPI.EventHandler combinedHandler in combinedHandlerGroup.Value)
				{
					// Add the handler
					totalHandlers.Add(-1, combinedHandler);
				} // foreach
			} // foreach

			// Check if the count of handlers is different to situation on the server
			if (totalHandlers.Count != eventHandlers.Count)
			{
				saveEventHandlers = true;
			} // if

			// Save the results
			if (saveEventHandlers == true)
			{
				// Save the event handlers to the vault
				SetEventHandlers(vault, totalHandlers);
			} // if
		} // InstallEventHandlerAndVaultExtensionMethodDelegateScripts

		/// <summary>
		/// Defines if the event handler was created by this vault application.
		/// </summary>
		/// <param name="eventHandler">Defines the event handler that is checked.</param>
		protected bool EventHandlerBelongsToThisVaultApplication(MFilesAPI.EventHandler eventHandler)
		{
			// First check the naming
			if (eventHandler.Description.Equals(GetEventHandlerPrefix() + eventHandler.EventType.ToString()))
			{
				// Then check GUID of this application
				return eventHandler.VBScript.Contains(Common.ApplicationDefinition.Guid.ToString());
			} // if

			// An unrecognized event handler
			return false;
		} // EventHandlerBelongsToThisVaultApplication

		/// <summary>
		/// Returns the name of the event handler proxy name.
		/// </summary>
		public string GetVaultExtensionMethodEventHandlerProxyName()
		{
			// Get the correct proxy name
			return GetEventHandlerPrefix() + MFilesAPI.MFEventHandlerType.MFEventHandlerVaultExtensionMethod.ToString();
		} // GetVaultExtensionMethodEventHandlerProxyName

		/// <summary>
		/// Install the event handler delegates and post-conditions, pre-conditions and action methods
		/// </summary>
		/// <param name="vault">Vault object</param>
		protected virtual void InstallStateAndStateTransitionHandlerDelegateScripts(MFilesAPI.Vault vault)
		{
			// Go through workflows
			foreach (MFilesAPI.WorkflowAdmin workflow in vault.WorkflowOperations.GetWorkflowsAdmin())
			{
				bool saveUpdates = false;

				// Go through states
				foreach (MFilesAPI.StateAdmin state in workflow.States)
				{
					// Check for defined handlers
					if (stateMethods.ContainsKey(state.ID) == true)
					{
						// Create error string to use with script-preventive functions
						string scriptPreventedMessage = String.Format(SolviVio.Resources.TextResources.StateRunActionScriptInstallationPrevented, state.Name, state.ID);

						// State actions
						if (stateMethods[state.ID].ContainsKey(StateAttribute.AttributeType.StateAction) == true)
						{
							// Generate script
							string script = GetStateHandlerDelegateScript(StateAttribute.AttributeType.StateAction);

							// Check what to do
							if (ShouldUpdateScript(state.ActionRunVBScriptDefinition, script, scriptPreventedMessage) == true)
							{
								state.ActionRunVBScriptDefinition = script;
								saveUpdates = true;
							} // if

							// A script that is already in place is enabled if it was switched off.
							if (state.ActionRunVBScript == false)
							{
								state.ActionRunVBScript = true;
								saveUpdates = true;
							} // if
						} // if

						// State post conditions
						if (stateMethods[state.ID].ContainsKey(StateAttribute.AttributeType.StatePostConditions) == true)
						{
							// Create error string to use with script-preventive functions
							scriptPreventedMessage = String.Format(SolviVio.Resources.TextResources.StatePostconditionScriptInstallationPrevented, state.Name, state.ID);

							// Generate script
							string script = GetStateHandlerDelegateScript(StateAttribute.AttributeType.StatePostConditions);

							// Check what to do
							if (ShouldUpdateScript(state.Postconditions.VBScriptDefinition, script, scriptPreventedMessage) == true)
							{
								state.Postconditions.VBScriptDefinition = script;
								saveUpdates = true;
							} // if

							if (state.Postconditions.VBScript == false)
							{
								state.Postconditions.VBScript = true;
								saveUpdates = true;
							} // if
						} // if

						// State pre conditions
						if (stateMethods[state.ID].ContainsKey(StateAttribute.AttributeType.StatePreConditions) == true)
						{
							// Create error string to use with script-preventive functions
							scriptPreventedMessage = String.Format(SolviVio.Resources.TextResources.StatePreconditionScriptInstallationPrevented, state.Name, state.ID);

							// Generate script
							string script = GetStateHandlerDelegateScript(StateAttribute.AttributeType.StatePreConditions);

							// Check what to do
							if (ShouldUpdateScript(state.Preconditions.VBScriptDefinition, script, scriptPreventedMessage) == true)
							{
								state.Preconditions.VBScriptDefinition = script;
								saveUpdates = true;
							} // if

							if (state.Preconditions.VBScript == false)
							{
								state.Preconditions.VBScript = true;
								saveUpdates = true;
							} // if
						} // if
					} // if
				} // foreach

				// Go through state transitions
				foreach (MFilesAPI.StateTransition stateTransition in workflow.StateTransitions)
				{
					// Check for defined handlers
					if (stateTransitionMethods.ContainsKey(stateTransition.ID) == true)
					{
						// Generate error string to use with script-preventive functions
						String scriptPreventedMessage = String.Format(SolviVio.Resources.TextResources.StateTransitionTriggerScriptInstallationPrevented, stateTransition.Name, stateTransition.ID);

						// Generate script
						string script = GetStateTransitionHandlerDelegateScript();

						// Check what to do
						if (ShouldUpdateScript(stateTransition.TriggerAllowedByVBScript, script, scriptPreventedMessage) == true)
						{
							stateTransition.TriggerAllowedByVBScript = script;
							saveUpdates = true;
						} // if

						// The trigger mode is forced to the script mode, so the installed script
						// is actually evaluated.
						if (stateTransition.TriggerMode != MFilesAPI.MFAutoStateTransitionMode.MFAutoStateTransitionModeVBScript)
						{
							stateTransition.TriggerMode = MFilesAPI.MFAutoStateTransitionMode.MFAutoStateTransitionModeVBScript;
							saveUpdates = true;
						} // if
					} // if
				} // foreach

				// Check if we need to save
				if (saveUpdates == true)
				{
					// Update the script references in the server
					vault.WorkflowOperations.UpdateWorkflowAdmin(workflow);
				} // if
			} // foreach
		} // InstallStateAndStateTransitionHandlerDelegateScripts

		/// <summary>
		/// Install the event handler delegates and post-conditions, pre-conditions and action methods
		/// </summary>
		/// <param name="vault">Vault object</param>
		protected virtual void InstallPropertyHandlerDelegateScripts(MFilesAPI.Vault vault)
		{
			// Go through properties
			foreach (int propertyDef in propertyMethods.Keys)
			{
				// Check for property automatic numbering
				MFilesAPI.PropertyDefAdmin propertyDefAdmin = vault.PropertyDefOperations.GetPropertyDefAdmin(propertyDef);
				bool saveUpdates = false;
				if (propertyMethods[propertyDef].ContainsKey(PropertyAttribute.AttributeType.PropertyAutomaticNumbering) == true)
				{
					// Create error string to use with script-preventive functions
					string scriptPreventedMessage = String.Format(SolviVio.Resources.TextResources.PropertyAutomaticNumberingScriptInstallationPrevented, propertyDefAdmin.PropertyDef.Name, propertyDef);

					// Generate script
					string script = GetPropertyHandlerDelegateScript(PropertyAttribute.AttributeType.PropertyAutomaticNumbering);

					// Check what to do
					if (ShouldUpdateScript(propertyDefAdmin.AutomaticValue.ANVCode, script, scriptPreventedMessage) == true)
					{
						propertyDefAdmin.AutomaticValue.ANVCode = script;
						saveUpdates = true;
					} // if

					// Automatic numbering and custom value both set AutomaticValueType. When both
					// handler kinds exist, the custom value setting below wins.
					if (propertyDefAdmin.PropertyDef.AutomaticValueType != MFilesAPI.MFAutomaticValueType.MFAutomaticValueTypeWithVBScript)
					{
						propertyDefAdmin.PropertyDef.AutomaticValueType = MFilesAPI.MFAutomaticValueType.MFAutomaticValueTypeWithVBScript;
						saveUpdates = true;
					} // if
				} // if

				// Check for property custom value
				if (propertyMethods[propertyDef].ContainsKey(PropertyAttribute.AttributeType.PropertyCustomValue) == true)
				{
					// Create error string to use with script-preventive functions
					string scriptPreventedMessage = String.Format(SolviVio.Resources.TextResources.PropertyCustomValueScriptInstallationPrevented, propertyDefAdmin.PropertyDef.Name, propertyDef);

					// Generate script
					string script = GetPropertyHandlerDelegateScript(PropertyAttribute.AttributeType.PropertyCustomValue);

					// Check what to do
					if (ShouldUpdateScript(propertyDefAdmin.AutomaticValue.CVVCode, script, scriptPreventedMessage) == true)
					{
						propertyDefAdmin.AutomaticValue.CVVCode = script;
						saveUpdates = true;
					} // if

					if (propertyDefAdmin.PropertyDef.AutomaticValueType != MFilesAPI.MFAutomaticValueType.MFAutomaticValueTypeCalculatedWithVBScript)
					{
						propertyDefAdmin.PropertyDef.AutomaticValueType = MFilesAPI.MFAutomaticValueType.MFAutomaticValueTypeCalculatedWithVBScript;
						saveUpdates = true;
					} // if
				} // if

				// Check for property value validation
				if (propertyMethods[propertyDef].ContainsKey(PropertyAttribute.AttributeType.PropertyValueValidation) == true)
				{
					// Create error string to use with script-preventive functions
					string scriptPreventedMessage = String.Format(SolviVio.Resources.TextResources.PropertyValidationScriptInstallationPrevented, propertyDefAdmin.PropertyDef.Name, propertyDef);

					// Generate script
					string script = GetPropertyHandlerDelegateScript(PropertyAttribute.AttributeType.PropertyValueValidation);

					// Check what to do
					if (ShouldUpdateScript(propertyDefAdmin.Validation.VBScript, script, scriptPreventedMessage) == true)
					{
						propertyDefAdmin.Validation.VBScript = script;
						saveUpdates = true;
					} // if

					if (propertyDefAdmin.PropertyDef.ValidationType != MFilesAPI.MFValidationType.MFValidationTypeVBScript)
					{
						// The validation type is switched to script, so the installed validation
						// script runs.
						propertyDefAdmin.PropertyDef.ValidationType = MFilesAPI.MFValidationType.MFValidationTypeVBScript;
						saveUpdates = true;
					} // if
				} // if

				// Check if we need to save
				if (saveUpdates == true)
				{
					// Update the item
					UpdatePropertyDefScripts(vault, propertyDefAdmin);
				} // if
			} // foreach
		} // InstallPropertyHandlerDelegateScripts

		/// <summary>
		/// Check the script content and if it cannot be replaced then print a message to the event log.
		/// </summary>
		/// <param name="oldScript">Current script</param>
		/// <param name="newScript">New script</param>
		/// <param name="warningMessage">Message printed on the event log</param>
		/// <returns>'true' if the script should be updated or 'false' otherwise</returns>
		protected virtual bool ShouldUpdateScript(string oldScript, string newScript, string warningMessage)
		{
			// Check that there is content
			if (String.IsNullOrEmpty(oldScript))
			{
				return true;
			} // if

			// Ok the script has content. Was this script created by this application?
			bool byThisApplication = IsGeneratedAutomatically(oldScript);
			// An identical script returns false, so unchanged scripts cause no write to the
			// server.
			bool contentChanged = oldScript.CompareTo(newScript) != 0;
			if (byThisApplication == true && contentChanged == true)
			{
				// Yes, we should overwrite the script
				return true;
			} // if

			// No, the script was created manually. Print a warning
			if (contentChanged == true && byThisApplication == false)
			{
				// Scripts written by hand are never overwritten. A differing hand-written script
				// only produces a warning in the event log.
				SysUtils.ReportToEventLog(EventSourceIdentifier, warningMessage, EventLogEntryType.Warning);
			} // if

			// Don't overwrite
			return false;
		} // ShouldUpdateScript

		/// <summary>
		/// Defines if a script is generated by a vault application. 
		/// 
		/// A script is considered as generated IF AND ONLY IF the script contains first row with:
		/// "'GENERATED_SCRIPT_START_" + this application's GUID and later a row
		/// "'GENERATED_SCRIPT_END_" + this application's GUID
		/// </summary>
		/// <param name="script">The script to check</param>
		/// <returns></returns>
		protected virtual bool IsGeneratedAutomatically(string script)
		{
			// Input validation
			if (script == null)
			{
				return false;
			} // if

			// Look just for the comment lines as the appropriate identifiers
			string startComment = "'GENERATED_SCRIPT_START_" + Common.ApplicationDefinition.Guid.ToString();
			string endComment = "'GENERATED_SCRIPT_END_" + Common.ApplicationDefinition.Guid.ToString();

			// The split uses Environment.NewLine. Empty rows are dropped, and whitespace is
			// removed before each comparison, so indentation and blank lines around the markers do
			// not matter.
			string[] scriptRows = script.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < scriptRows.Length; i++)
			{
				// Check for the first hit
				if (MFUtils.RemoveWhitespace(scriptRows[i]) == startComment)
				{
					// Start comment was found. Now seek for the end comment
					for (; i < scriptRows.Length; i++)
					{
						// The end search starts on the start row itself. The end marker must
						// appear on that row or on a later one; an end marker that appears only
						// before the start marker does not count.
						if (MFUtils.RemoveWhitespace(scriptRows[i]) == endComment)
						{
							return true;
						} // if
					} // for

					// No end comment, no launch
					return false;
				} // if
			} // for

			// No start comment found, so no launch.
			return false;
		} // IsGeneratedAutomatically

		/// <summary>
		/// Remove the delegate script for every event handler that did not hit an event handler in this vault application
		/// </summary>
		/// <param name="vault">Vault object</param>
		protected virtual void ClearAutomaticallyGeneratedScripts(MFilesAPI.Vault vault)
		{
			// Go through property def items
			foreach (MFilesAPI.PropertyDefAdmin propertyDef in vault.PropertyDefOperations.GetPropertyDefsAdmin())
			{
				// Check for property value validation
				bool saveUpdates = false;
				// Generated scripts are cleared only when no handler for that kind remains. A
				// script written by hand, or one still backed by a handler, is left in place.
				if (propertyDef.PropertyDef.ValidationType == MFilesAPI.MFValidationType.MFValidationTypeVBScript &&
					IsGeneratedAutomatically(propertyDef.Validation.VBScript) == true &&
					IsHandlerDefinedForProperty(propertyDef.PropertyDef.ID, PropertyAttribute.AttributeType.PropertyValueValidation) == false)
				{
					propertyDef.Validation.VBScript = "";
					propertyDef.PropertyDef.ValidationType = MFilesAPI.MFValidationType.MFValidationTypeNone;
					saveUpdates = true;
				} // if

				// Check for property custom value
				if (propertyDef.PropertyDef.AutomaticValueType == MFilesAPI.MFAutomaticValueType.MFAutomaticValueTypeCalculatedWithVBScript &&
					IsGeneratedAutomatically(propertyDef.AutomaticValue.CVVCode) == true &&
					IsHandlerDefinedForProperty(propertyDef.PropertyDef.ID, PropertyAttribute.AttributeType.PropertyCustomValue) == false)
				{
					propertyDef.AutomaticValue.CVVCode = "";
					propertyDef.PropertyDef.AutomaticValueType = MFilesAPI.MFAutomaticValueType.MFAutomaticValueTypeNone;
					saveUpdates = true;
				} // if

				// Check for property automatic number
				if (propertyDef.PropertyDef.AutomaticValueType == MFilesAPI.MFAutomaticValueType.MFAutomaticValueTypeWithVBScript &&
					IsGeneratedAutomatically(propertyDef.AutomaticValue.ANVCode) == true &&
					IsHandlerDefinedForProperty(propertyDef.PropertyDef.ID, PropertyAttribute.AttributeType.PropertyAutomaticNumbering) == false)
				{
					propertyDef.AutomaticValue.ANVCode = "";
					propertyDef.PropertyDef.AutomaticValueType = MFilesAPI.MFAutomaticValueType.MFAutomaticValueTypeNone;
					saveUpdates = true;
				} // if

				// Check if we need to save
				if (saveUpdates == true)
				{
					// Update the script references in the server
					UpdatePropertyDefScripts(vault, propertyDef);
				} // if
			} // foreach

			// Go through workflows
			foreach (MFilesAPI.WorkflowAdmin workflow in vault.WorkflowOperations.GetWorkflowsAdmin())
			{
				bool saveUpdates = false;

				// Go through states
				foreach (MFilesAPI.StateAdmin state in workflow.States)
				{
					// Check for action run script
					if (state.ActionRunVBScript &&
						IsGeneratedAutomatically(state.ActionRunVBScriptDefinition) &&
						IsHandlerDefinedForState(state.ID, StateAttribute.AttributeType.StateAction) == false)
					{
						// The flag is cleared together with the script text, so the server does
						// not run an empty script.
						state.ActionRunVBScript = false;
						state.ActionRunVBScriptDefinition = "";
						saveUpdates = true;
					} // if

					// Check for pre-conditions run script
					if (state.Preconditions.VBScript &&
						IsGeneratedAutomatically(state.Preconditions.VBScriptDefinition) &&
						IsHandlerDefinedForState(state.ID, StateAttribute.AttributeType.StatePreConditions) == false)
					{
						state.Preconditions.VBScript = false;
						state.Preconditions.VBScriptDefinition = "";
						saveUpdates = true;
					} // if

					// Check for post-conditions run script
					if (state.Postconditions.VBScript &&
						IsGeneratedAutomatically(state.Postconditions.VBScriptDefinition) &&
						IsHandlerDefinedForState(state.ID, StateAttribute.AttributeType.StatePostConditions) == false)
					{
						state.Postconditions.VBScript = false;
						state.Postconditions.VBScriptDefinition = "";
						saveUpdates = true;
					} // if
				} // foreach

				// Go through state transitions
				foreach (MFilesAPI.StateTransition stateTransition in workflow.StateTransitions)
				{
					// Check for state transitions script
					if (stateTransition.TriggerMode == MFilesAPI.MFAutoStateTransitionMode.MFAutoStateTransitionModeVBScript &&
						IsGeneratedAutomatically(stateTransition.TriggerAllowedByVBScript) &&
						IsHandlerDefinedForStateTransition(stateTransition.ID) == false)
					{
						// Resetting the trigger mode to none turns the automatic transition off
						// entirely, rather than leaving it to run an empty script.
						stateTransition.TriggerMode = MFilesAPI.MFAutoStateTransitionMode.MFAutoStateTransitionModeNone;
						stateTransition.TriggerAllowedByVBScript = "";
						saveUpdates = true;
					} // if
				} // foreach

				// Check if we need to save
				if (saveUpdates == true)
				{
					// Update the script references in the server
					MFilesAPI.WorkflowAdmin dummy;
					UpdateWorkflowScripts(vault, workflow, out dummy);
				} // if
			} // foreach
		} // ClearAutomaticallyGeneratedScripts

		/// <summary>
		/// Update the delegate scripts of the workflow. Pick also the new workflow admin instance.
		/// </summary>
		protected virtual bool UpdateWorkflowScripts(MFilesAPI.Vault vault, MFilesAPI.WorkflowAdmin workflow, out MFilesAPI.WorkflowAdmin workflowAdmin)
		{
			workflowAdmin = vault.WorkflowOperations.UpdateWorkflowAdmin(workflow);
			return true;
		} // UpdateWorkflowScripts

		/// <summary>
		/// Set the event handlers of the vault.
		/// </summary>
		protected virtual bool SetEventHandlers(MFilesAPI.Vault vault, MFilesAPI.EventHandlers eventHandlers)
		{
			vault.ManagementOperations.SetEventHandlers(eventHandlers);
			return true;
		} // SetEventHandlers

		/// <summary>
		/// Update the property definition scripts.
		/// </summary>
		protected virtual bool UpdatePropertyDefScripts(MFilesAPI.Vault vault, MFilesAPI.PropertyDefAdmin propertyDefAdmin)
		{
			vault.PropertyDefOperations.UpdatePropertyDefAdmin(propertyDefAdmin, null);
			return true;
		} // UpdatePropertyDefScripts

		/// <summary>
		/// Defines if a property has a registered handler
		/// </summary>
		/// <param name="propertyDef">Property def</param>
		/// <param name="type">Property attribute type</param>
		/// <returns></returns>
		protected virtual bool IsHandlerDefinedForProperty(int propertyDef, PropertyAttribute.AttributeType type)
		{
			if (propertyMethods != null && propertyMethods.ContainsKey(propertyDef) &&
				propertyMethods[propertyDef].ContainsKey(type))
			{
				return true;
			} // if

			return false;
		} // IsHandlerDefinedForProperty

		/// <summary>
		/// Defines if a state has a registered handler
		/// </summary>
		/// <param name="state">State</param>
		/// <param name="type">State attribute type</param>
		/// <returns></returns>
		protected virtual bool IsHandlerDefinedForState(int state, StateAttribute.AttributeType type)
		{
			if (stateMethods != null && stateMethods.ContainsKey(state) &&
				stateMethods[state].ContainsKey(type))
			{
				return true;
			} // if

			return false;
		} // IsHandlerDefinedForState

		/// <summary>
		/// Defines if a state transition has a registered handler
		/// </summary>
		/// <param name="stateTransition">State transition</param>
		/// <returns></returns>
		protected virtual bool IsHandlerDefinedForStateTransition(int stateTransition)
		{
			if (stateTransitionMethods != null && stateTransitionMethods.ContainsKey(stateTransition))
			{
				return true;
			} // if

			return false;
		} // IsHandlerDefinedForStateTransition

		#region IVaultApplication Members

		/// <summary>
		/// Holds the information about the vault application's uninitialization status.
		/// </summary>
		protected volatile ApplicationRunningStatus applicationRunningStatus = ApplicationRunningStatus.Uninitialized;
		/// <summary>
		/// Defines if the vault application has completed initial setup and is running.
		/// </summary>
		virtual public ApplicationRunningStatus ApplicationRunningStatus
		{
			get
			{
				// Just return the status
				return applicationRunningStatus;
			} // get
		} // ApplicationRunningStatus

		/// <summary>
		/// Cache event sink implementation.
		/// </summary>
		protected IMetadataStructureCacheEventSink cacheEventSink = null;

		/// <summary>
		/// Load all handler methods.
		/// </summary>
		/// <param name="vault">Vault object</param>
		protected virtual void LoadHandlerMethods(MFilesAPI.Vault vault)
		{
			// Register handler methods from this object
			RegisterMethodsFromSource(this, vault);

			// Register the cache event sink (if not yet registered)
			if (this.cacheEventSink == null)
			{
				var cache = this.GetMetadataStructureCache(vault, false);
				if (cache is IMetadataStructureCacheUpdate)
				{
					this.cacheEventSink = CreateMetadataStructureCacheEventSink(vault, cache as IMetadataStructureCacheUpdate);
					// The cache options follow whether a sink exists. Without one, the cache
					// fetches data when it is called instead of relying on events.
					if (cache is MetadataStructureCache mscCache)
						mscCache.SetOptions(vault, this.cacheEventSink == null
							? MetadataStructureCache.OptionFlags.RetrieveDataWhenCalled
							: MetadataStructureCache.OptionFlags.Default);
				}
			} // if
			if (cacheEventSink != null)
			{
				// The sink is registered as a method source, so its attributed handlers can keep
				// the cache up to date.
				RegisterMethodsFromSource(cacheEventSink, vault);
			} // if

			// Go through private method sources
			foreach (IMethodSource methodSource in GetPrivateMethodSources())
			{
				// Register handler methods from those objects as well
				RegisterMethodsFromSource(methodSource, vault);
			} // foreach

			// Register all methods from this object as transaction event sinks
			transactionController?.Register(this);
		} // LoadHandlerMethods

		/// <summary>
		/// Load all handler methods from the source.
		/// </summary>
		/// <param name="source">Target object</param>
		/// <param name="vault">Vault object</param>
		protected virtual void RegisterMethodsFromSource(IMethodSource source, MFilesAPI.Vault vault)
		{
			// Input validation
			if (source == null)
			{
				return;
			} // if

			// Register event handler methods
			RegisterHandlers<EventHandlerAttribute>(source, RegisterEventHandlers, vault);

			// Sort by priority (it could have issues)
			foreach (List<IEventHandlerMethodInfo> handlers in eventHandlerMethods.Values)
			{
				// Sort the handlers using the inline comparer
				handlers.Sort(new MethodInfoPriorityComparer<IEventHandlerMethodInfo>());
			} // foreach

			// Register vault extension methods
			RegisterHandlers<VaultExtensionMethodAttribute>(source, RegisterVaultExtensionMethodHandler, vault);

			// Register vault anonymous extension methods
			if (IsAnonymousExtensionMethodSupported(vault) == true)
			{
				// Anonymous methods are registered only on servers that support them, matching the
				// check made when proxies are installed.
				RegisterHandlers<VaultAnonymousExtensionMethodAttribute>(source, RegisterVaultAnonymousExtensionMethodHandler, vault);
			} // if

			// Collect unused handler names
			CollectUnusedHandlers(source);

			// Register state actions and state conditions
			RegisterHandlers<StateActionAttribute>(source, RegisterStateHandler, vault);
			// All three state attribute kinds share one registration method; the attribute's Type
			// decides which list the handler goes into.
			RegisterHandlers<StatePreConditionsAttribute>(source, RegisterStateHandler, vault);
			RegisterHandlers<StatePostConditionsAttribute>(source, RegisterStateHandler, vault);

			// Sort by priority (it could have issues)
			foreach (Dictionary<StateAttribute.AttributeType, List<IStateMethodInfo>> handlerByState in stateMethods.Values)
			{
				foreach (List<IStateMethodInfo> handlerByAttribute in handlerByState.Values)
				{
					// Sort the handlers using the inline comparer
					handlerByAttribute.Sort(new MethodInfoPriorityComparer<IStateMethodInfo>());
				} // foreach
			} // foreach

			// Register state transition triggers
			RegisterHandlers<AutomaticStateTransitionTriggerAttribute>(source, RegisterStateTransitionHandler, vault);

			// Sort by priority
			foreach (List<IStateTransitionMethodInfo> handlers in stateTransitionMethods.Values)
			{
				// Sort the handlers using the inline comparer
				handlers.Sort(new MethodInfoPriorityComparer<IStateTransitionMethodInfo>());
			} // foreach

			// Register property methods
			RegisterHandlers<PropertyValueValidationAttribute>(source, RegisterPropertyHandler, vault);
			RegisterHandlers<PropertyAutomaticNumberingAttribute>(source, RegisterPropertyHandler, vault);
			RegisterHandlers<PropertyCustomValueAttribute>(source, RegisterPropertyHandler, vault);

			// Sort by priority (it could have issues)
			foreach (Dictionary<PropertyAttribute.AttributeType, List<IPropertyMethodInfo>> handlerByProperty in propertyMethods.Values)
			{
				foreach (List<IPropertyMethodInfo> handlerByAttribute in handlerByProperty.Values)
				{
					// Sort the handlers using the inline comparer
					handlerByAttribute.Sort(new MethodInfoPriorityComparer<IPropertyMethodInfo>());
				} // foreach
			} // foreach
		} // RegisterMethodsFromSource

		/// <summary>
		/// Register an event handler method defined by the derived vault application
		/// 
		/// Multiple event handler types enable multiple handling mechanisms, but there are limitations in the way in which metadata structures and business logic can be updated
		///  when certain types of event handlers are registered, as described in the M-Files User Guide.
		///  </summary>
		protected virtual void RegisterEventHandlers(MethodInfo method, object instance, MFilesAPI.Vault vault)
		{
			// Process the attributes
			foreach (EventHandlerAttribute attribute in method.GetCustomAttributes(typeof(EventHandlerAttribute), false))
			{
				// Create delegates for event handlers
				if (eventHandlerMethods.ContainsKey(attribute.EventType) == false)
				{
					eventHandlerMethods.Add(attribute.EventType, new List<IEventHandlerMethodInfo>());
				} // if

				// Add delegate
				eventHandlerMethods[attribute.EventType].Add(CreateEventHandlerMethodInfo(method, instance, attribute));
			} // foreach
		} // RegisterEventHandlers

		/// <summary>
		/// Register an vault extension method handler defined by the derived vault application
		/// </summary>
		protected virtual void RegisterVaultExtensionMethodHandler(MethodInfo method, object instance, MFilesAPI.Vault vault)
		{
			// Process the attributes
			foreach (VaultExtensionMethodAttribute attribute in method.GetCustomAttributes(typeof(VaultExtensionMethodAttribute), false))
			{
				// Install as a method
				// There can be duplicates (we only need 1 per filter!)
				vaultExtensionMethods[attribute.Filter] = CreateVaultExtensionMethodInfo(method, instance, attribute);
			} // foreach
		} // RegisterVaultExtensionMethodHandler

		/// <summary>
		/// Register an vault extension method handler defined by the derived vault application
		/// </summary>
		protected virtual void RegisterVaultAnonymousExtensionMethodHandler(MethodInfo method, object instance, MFilesAPI.Vault vault)
		{
			// Process the attributes
			foreach (VaultAnonymousExtensionMethodAttribute attribute in method.GetCustomAttributes(typeof(VaultAnonymousExtensionMethodAttribute), false))
			{
				// Install as a method
				// There can be duplicates (we only need 1 per filter!)
				anonymousMethods[attribute.Filter] = CreateVaultAnonymousExtensionMethodInfo(method, instance, attribute);
			} // foreach
		} // RegisterVaultAnonymousExtensionMethodHandler

		/// <summary>
		/// Register a state action method handler defined by the derived vault application
		/// </summary>
		protected virtual void RegisterStateHandler(MethodInfo method, object instance, MFilesAPI.Vault vault)
		{
			// Process the attributes
			foreach (StateAttribute attribute in method.GetCustomAttributes(typeof(StateAttribute), false))
			{
				// Resolve the State
				attribute.State.Resolve(vault, typeof(MFilesAPI.State), false);

				// Create delegates for pre-action
				if (attribute.State.IsResolved == true)
				{
					// Add delegate
					if (stateMethods.ContainsKey(attribute.State.ID) == false)
					{
						// Handlers whose state cannot be resolved in this vault are skipped
						// without error.
						stateMethods[attribute.State.ID] = new Dictionary<StateAttribute.AttributeType, List<IStateMethodInfo>>();
					} // if

					if (stateMethods[attribute.State.ID].ContainsKey(attribute.Type) == false)
					{
						stateMethods[attribute.State.ID][attribute.Type] = new List<IStateMethodInfo>();
					} // if
					stateMethods[attribute.State.ID][attribute.Type].Add(CreateStateMethodInfo(method, instance, attribute));
				} // if
			} // foreach
		} // RegisterStateHandler

		/// <summary>
		/// Register a state transition trigger method handler defined by the derived vault application
		/// </summary>
		protected virtual void RegisterStateTransitionHandler(MethodInfo method, object instance, MFilesAPI.Vault vault)
		{
			// Process the attributes
			foreach (StateTransitionAttribute attribute in method.GetCustomAttributes(typeof(StateTransitionAttribute), false))
			{
				// Resolve the State
				attribute.StateTransition.Resolve(vault, typeof(MFilesAPI.StateTransition), false);

				// Create delegates for trigger
				if (attribute.StateTransition.IsResolved == true)
				{
					// Add delegate
					if (stateTransitionMethods.ContainsKey(attribute.StateTransition.ID) == false)
					{
						// Handlers whose transition cannot be resolved are skipped without error.
						stateTransitionMethods[attribute.StateTransition.ID] = new List<IStateTransitionMethodInfo>();
					} // if
					stateTransitionMethods[attribute.StateTransition.ID].Add(CreateStateTransitionMethodInfo(method, instance, attribute));
				} // if
			} // foreach
		} // RegisterStateTransitionHandler

		/// <summary>
		/// Register a property method handler defined by the derived vault application
		/// </summary>
		protected virtual void RegisterPropertyHandler(MethodInfo method, object instance, MFilesAPI.Vault vault)
		{
			// Resolve the attribute
			foreach (PropertyAttribute attribute in method.GetCustomAttributes(typeof(PropertyAttribute), false))
			{
				// Resolve the attribute
				attribute.PropertyDefinition.Resolve(vault, typeof(MFilesAPI.PropertyDef), false);

				// Create delegates
				if (attribute.PropertyDefinition.IsResolved == true)
				{
					// Add delegate
					if (propertyMethods.ContainsKey(attribute.PropertyDefinition.ID) == false)
					{
						// Handlers whose property definition cannot be resolved are skipped
						// without error.
						propertyMethods[attribute.PropertyDefinition.ID] = new Dictionary<PropertyAttribute.AttributeType, List<IPropertyMethodInfo>>();
					} // if

					if (propertyMethods[attribute.PropertyDefinition.ID].ContainsKey(attribute.Type) == false)
					{
						propertyMethods[attribute.PropertyDefinition.ID][attribute.Type] = new List<IPropertyMethodInfo>();
					} // if
					propertyMethods[attribute.PropertyDefinition.ID][attribute.Type].Add(CreatePropertyMethodInfo(method, instance, attribute));
				} // if
			} // foreach
		} // RegisterPropertyHandler

		#endregion IVaultApplication Members

		#region Utility functions

		/// <summary>
		/// Register the handlers (of multiple types)
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="source"></param>
		/// <param name="registerAction"></param>
		/// <param name="vault"></param>
		protected void RegisterHandlers<T>(IMethodSource source, Action<MethodInfo, object, MFilesAPI.Vault> registerAction, MFilesAPI.Vault vault) where T : System.Attribute
		{
			// Get all methods that have at least one type attribute
			foreach (MethodInfo method in source.GetMethodsByAttribute<T>(false))
			{
				// The source object itself is passed as the handler instance.
				registerAction(method, source, vault);
			} // foreach
		} // RegisterHandlers

		/// <summary>
		/// Collect all handler names that the server will invoke
		/// </summary>
		/// <param name="source"></param>
		protected void CollectUnusedHandlers(IMethodSource source)
		{
			// Register vault extension methods
			foreach (MethodInfo method in source.GetMethodsByAttribute<VaultExtensionMethodAttribute>(true))
			{
				// Process the attributes
				foreach (VaultExtensionMethodAttribute attribute in method.GetCustomAttributes(typeof(VaultExtensionMethodAttribute), false))
				{
					// Names are collected even for methods this source does not implement. Install
					// uses them to recognise and remove obsolete proxies.
					unusedVaultExtensionNames.Add(attribute.Filter);
				} // foreach
			} // foreach

			// Register vault anonymous extension methods
			foreach (MethodInfo method in source.GetMethodsByAttribute<VaultAnonymousExtensionMethodAttribute>(true))
			{
				// Process the attributes
				foreach (VaultAnonymousExtensionMethodAttribute attribute in method.GetCustomAttributes(typeof(VaultAnonymousExtensionMethodAttribute), false))
				{
					unusedAnonymousMethodNames.Add(attribute.Filter);
				} // foreach
			} // foreach

		} // CollectUnusedHandlers

		/// <summary>
		/// Get the VBScript code template by template name
		/// </summary>
		/// <param name="templateName">Template name</param>
		/// <returns></returns>
		protected virtual string GetDelegateScriptTemplate(string templateName)
		{
			// Create return value
			string returnValue = "";

			// Get the desired resource from the reference of this class
			Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

			// Get the resource using the template name. We cannot be sure where the resources actually are.
			string resourceName = "";
			// The first resource whose name contains the template name is used. If none matches,
			// the empty name yields a null stream, and the StreamReader constructor then throws.
			foreach (string name in assembly.GetManifestResourceNames())
			{
				// Check for the correct match
				if (name.Contains(templateName))
				{
					resourceName = name;
					break;
				} // if
			} // foreach

			// Get the resource
			using (Stream str = assembly.GetManifestResourceStream(resourceName))
			{
				using (StreamReader reader = new StreamReader(str))
				{
					returnValue = reader.ReadToEnd();
				} // using
			} // using

			// Return the template
			return returnValue;
		} // GetDelegateScriptTemplate

		/// <summary>
		/// Get the VBScript code for an event handler
		/// </summary>
		/// <param name="eventType">Event type</param>
		/// <returns></returns>
		protected virtual string GetEventHandlerDelegateScript(MFilesAPI.MFEventHandlerType eventType)
		{
			// Create return value
			string returnValue = "";

			// Get the desired resource from the reference of this class
			returnValue = GetDelegateScriptTemplate("EventHandlerScript.vbs");

			// Create input parameters
			string eventHandlerExtensionObjectName = Common.ApplicationDefinition.EventHandlerExtensionObjectName;
			string applicationGuid = Common.ApplicationDefinition.Guid.ToString();

			// Format the result
			returnValue = String.Format(returnValue, (int)eventType, eventHandlerExtensionObjectName, applicationGuid);

			// Return the template
			return returnValue;
		} // GetEventHandlerDelegateScript

		/// <summary>
		/// Get the VBScript code for a vault extension method
		/// </summary>
		/// <param name="methodName">Method name</param>
		/// <param name="eventhandlerType">Event handler type for the extension method</param>
		/// <returns></returns>
		protected virtual string GetVaultExtensionMethodDelegateScript(string methodName, MFilesAPI.MFEventHandlerType eventhandlerType)
		{
			// Create return value
			string returnValue;

			// Get the desired resource depending on the event handler type
			switch (eventhandlerType)
			{
				case MFilesAPI.MFEventHandlerType.MFEventHandlerVaultExtensionMethod:
					returnValue = GetDelegateScriptTemplate("VaultExtensionMethodScript.vbs");
					break;

				case MFilesAPI.MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod:
					returnValue = GetDelegateScriptTemplate("VaultAnonymousExtensionMethodScript.vbs");
					break;

				default:
					// Only the two extension method event types have templates; any other type
					// throws.
					throw new ArgumentException(string.Format("Event handler type '{0}' not supported.", eventhandlerType));
			}

			// Create input parameters
			string eventHandlerExtensionObjectName = Common.ApplicationDefinition.EventHandlerExtensionObjectName;
			string applicationGuid = Common.ApplicationDefinition.Guid.ToString();

			// Format the result
			returnValue = String.Format(returnValue, (int)eventhandlerType, eventHandlerExtensionObjectName, applicationGuid, methodName);

			// Return the template
			return returnValue;
		} // GetVaultExtensionMethodDelegateScript

		/// <summary>
		/// Get the VBScript code for a state handler
		/// </summary>
		/// <param name="type">Attribute type</param>
		/// <returns></returns>
		protected virtual string GetStateHandlerDelegateScript(StateAttribute.AttributeType type)
		{
			// Create return value
			string returnValue = "";

			// Get the desired resource from the reference of this class
			string templateName = "";
			switch (type)
			{
				case StateAttribute.AttributeType.StateAction:
					templateName = "StateActionScript.vbs";
					break;

				case StateAttribute.AttributeType.StatePostConditions:
					templateName = "StatePostConditionScript.vbs";
					break;

				case StateAttribute.AttributeType.StatePreConditions:
					templateName = "StatePreConditionScript.vbs";
					break;
			} // switch
            // An attribute type not listed in the switch leaves the name empty, which makes the
            // first manifest resource match.
            returnValue = GetDelegateScriptTemplate(templateName);

            // Create input parameters
            string eventHandlerExtensionObjectName = Common.ApplicationDefinition.EventHandlerExtensionObjectName;
			string applicationGuid = Common.ApplicationDefinition.Guid.ToString();

			// Format the result
			returnValue = String.Format(returnValue, eventHandlerExtensionObjectName, applicationGuid, applicationGuid);

			// Return the template
			return returnValue;
		} // GetStateHandlerDelegateScript

		/// <summary>
		/// Get the VBScript code for a state transition handler
		/// </summary>
		/// <returns></returns>
		protected virtual string GetStateTransitionHandlerDelegateScript()
		{
			// Create return value
			string returnValue = "";

			// Get the desired resource from the reference of this class
			string templateName = "AutomaticStateTransitionScript.vbs";
            returnValue = GetDelegateScriptTemplate(templateName);

            // Create input parameters
            string eventHandlerExtensionObjectName = Common.ApplicationDefinition.EventHandlerExtensionObjectName;
			string applicationGuid = Common.ApplicationDefinition.Guid.ToString();

			// Format the result
			returnValue = String.Format(returnValue, eventHandlerExtensionObjectName, applicationGuid, applicationGuid);

			// Return the template
			return returnValue;
		} // GetStateTransitionHandlerDelegateScript

		/// <summary>
		/// Get the VBScript code for a property handler
		/// </summary>
		/// <param name="type">Attribute type</param>
		/// <returns></returns>
		protected virtual string GetPropertyHandlerDelegateScript(PropertyAttribute.AttributeType type)
		{
			// Create return value
			string returnValue = "";

			// Get the desired resource from the reference of this class
			string templateName = "";
			switch (type)
			{
				case PropertyAttribute.AttributeType.PropertyAutomaticNumbering:
					templateName = "PropertyAutomaticNumberingScript.vbs";
					break;

				case PropertyAttribute.AttributeType.PropertyCustomValue:
					templateName = "PropertyCustomValueScript.vbs";
					break;

				case PropertyAttribute.AttributeType.PropertyValueValidation:
					templateName = "PropertyValueValidationScript.vbs";
					break;
			} // switch
            returnValue = GetDelegateScriptTemplate(templateName);

            // Create input parameters
            string eventHandlerExtensionObjectName = Common.ApplicationDefinition.EventHandlerExtensionObjectName;
			string applicationGuid = Common.ApplicationDefinition.Guid.ToString();

			// Format the result
			returnValue = String.Format(returnValue, eventHandlerExtensionObjectName, applicationGuid, applicationGuid);

			// Return the template
			return returnValue;
		} // GetPropertyHandlerDelegateScript

		/// <summary>
		/// Create a new configuration storage.
		/// Uses data in VAF or wraps another storage method if necessary.
		/// 
		/// This method can be overridden and another configuration storage method can be used at initialization.
		/// </summary>
		/// <returns>New storage object.</returns>
		protected virtual SolviVio.Configuration.IConfigurationStorage CreateConfigurationStorage()
		{
			// Create a wrapper for vaf storage
			return new SolviVio.Configuration.ConfigurationStorageInVault(
				MFilesAPI.MFNamedValueType.MFAdminConfiguration,
				null,
				SolviVio.Configuration.ConfigurationStorageInVault.ConfigurationIDCombiningMode.Combine); 
		} // CreateConfigurationStorage

		/// <summary>
		/// Create a new metadata structure validator.
		/// 
		/// This method can be overridden and another metadata structure validator can be used at initialization.
		/// </summary>
		/// <returns>New validator object.</returns>
		protected virtual SolviVio.Configuration.IMetadataStructureValidator CreateMetadataStructureValidator()
		{
			// Create the validator
			return new SolviVio.Configuration.MetadataStructureValidator();
		} // CreateMetadataStructureValidator

		/// <summary>
		/// Create a new execution tree tool.
		/// 
		/// This method can be overridden and another execution tracer can be used at initialization.
		/// </summary>
		/// <returns>New tool object.</returns>
		protected virtual IExecutionTrace CreateExecutionTracer()
		{
			// Create the tracing tool; where the runtime has no event tracing (its EventProvider type
			// does not load), there is no tracer, as building a tracer must never throw.
			try
			{
				return NewEventTracingForWindows();
			}
			catch( TypeLoadException )
			{
				return null;
			}
		} // CreateExecutionTracer

		[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.NoInlining )]
		private static IExecutionTrace NewEventTracingForWindows() => new EventTracingForWindows();

		/// <summary>
		/// Creates a new instance of the admin configuration manager.
		/// </summary>
		/// <returns>The admin configuration manager.</returns>
		protected virtual AdminConfigurations.AdminConfigurationManager CreateAdminConfigurationManager()
		{
			// Create the manager
			return new AdminConfigurations.AdminConfigurationManager(this, null, "AdminConfigurationRequest", null);
		}

		/// <summary>
		/// Create a new instance of the background operations manager.
		/// </summary>
		/// <returns>New manager object.</returns>
		[Obsolete("This has been deprecated. Additional details can be found here: 'https://developer.example/Frameworks/Vault-Application-Framework/Multi-Server-Mode/'.")]
        private BackgroundOperationManager CreateBackgroundOperationsManager(string vaultName)
		{
			// Create the background operation manager
			return new BackgroundOperationManager(vaultName, this);
		} // CreateBackgroundOperationsManager

		/// <summary>
		/// Create event handler method information (child classes may override)
		/// </summary>
		/// <param name="methodInfo"></param>
		/// <param name="instance"></param>
		/// <param name="attribute"></param>
		/// <returns></returns>
		protected virtual IEventHandlerMethodInfo CreateEventHandlerMethodInfo(MethodInfo methodInfo, object instance, EventHandlerAttribute attribute)
		{
			// Default implementation
			return new EventHandlerMethodInfo(methodInfo, instance, attribute);
		} // CreateEventHandlerMethodInfo

		/// <summary>
		/// Create vault extension method information (child classes may override)
		/// </summary>
		/// <param name="methodInfo"></param>
		/// <param name="instance"></param>
		/// <param name="attribute"></param>
		/// <returns></returns>
		protected virtual IVaultExtensionMethodInfo CreateVaultExtensionMethodInfo(MethodInfo methodInfo, object instance, VaultExtensionMethodAttribute attribute)
		{
			// Default implementation
			return new VaultExtensionMethodInfo(methodInfo, instance, attribute.RequiredVaultAccess, attribute.HasSeparateEventHandlerProxy, attribute.VaultUserIdentity, MFilesAPI.MFEventHandlerType.MFEventHandlerVaultExtensionMethod);
		} // CreateVaultExtensionMethodInfo

		/// <summary>
		/// Create vault anonymous extension method information (child classes may override)
		/// </summary>
		/// <param name="methodInfo"></param>
		/// <param name="instance"></param>
		/// <param name="attribute"></param>
		/// <returns></returns>
		protected virtual IVaultExtensionMethodInfo CreateVaultAnonymousExtensionMethodInfo(MethodInfo methodInfo, object instance, VaultAnonymousExtensionMethodAttribute attribute)
		{
			// Default implementation
			return new VaultExtensionMethodInfo(methodInfo, instance, MFilesAPI.MFVaultAccess.MFVaultAccessNone, true, Core.EventHandlerVaultUserIdentity.Server, MFilesAPI.MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod);
		} // CreateVaultAnonymousExtensionMethodInfo

		/// <summary>
		/// Create state method information (child classes may override)
		/// </summary>
		/// <param name="methodInfo"></param>
		/// <param name="instance"></param>
		/// <param name="attribute"></param>
		/// <returns></returns>
		protected virtual IStateMethodInfo CreateStateMethodInfo(MethodInfo methodInfo, object instance, StateAttribute attribute)
		{
			// Default implementation
			return new StateMethodInfo(methodInfo, instance, attribute);
		} // CreateStateMethodInfo

		/// <summary>
		/// Create state transition method information (child classes may override)
		/// </summary>
		/// <param name="methodInfo"></param>
		/// <param name="instance"></param>
		/// <param name="attribute"></param>
		/// <returns></returns>
		protected virtual IStateTransitionMethodInfo CreateStateTransitionMethodInfo(MethodInfo methodInfo, object instance, StateTransitionAttribute attribute)
		{
			// Default implementation
			return new StateTransitionMethodInfo(methodInfo, instance, attribute);
		} // CreateStateTransitionMethodInfo

		/// <summary>
		/// Create property method information (child classes may override)
		/// </summary>
		/// <param name="methodInfo"></param>
		/// <param name="instance"></param>
		/// <param name="attribute"></param>
		/// <returns></returns>
		protected virtual IPropertyMethodInfo CreatePropertyMethodInfo(MethodInfo methodInfo, object instance, PropertyAttribute attribute)
		{
			// Default implementation
			return new PropertyMethodInfo(methodInfo, instance, attribute);
		} // CreatePropertyMethodInfo
		#endregion Utility functions

		#region Local vault helper methods

		/// <summary>
		/// Convert the supplied vault reference, so it is ok to call all methods.
		/// </summary>
		/// <param name="vault">Supplied vault reference</param>
		/// <param name="prepareForPersisting">Defines if the reference is going to be stored for later use</param>
		/// <returns>Converted vault reference</returns>
		protected virtual MFilesAPI.Vault ConvertToLocalVault(MFilesAPI.Vault vault, bool prepareForPersisting)
		{
			// The vault is wrapped only when a metadata cache is available; otherwise the plain
			// local vault is returned.
			var localVault = MFUtils.ConvertToLocalVault(vault, prepareForPersisting);
			var cacheUpdater = this.GetMetadataStructureCache(localVault, false);
			if (null != cacheUpdater)
				return MetadataCacheVault.Wrap(localVault, cacheUpdater);
			return localVault;
		} // ConvertToLocalVault

		/// <summary>
		/// Gets the metadata structure cache used for the application.
		/// </summary>
		/// <param name="vault">The vault.</param>
		/// <returns>The metadata structure cache</returns>
		protected virtual IMetadataStructureCache GetMetadataStructureCache(MFilesAPI.Vault vault, bool refresh)
		{
			// Get the flags, which depend on whether or not we are user the event sink.
			var options = (this.cacheEventSink == null 
				? MetadataStructureCache.OptionFlags.RetrieveDataWhenCalled 
				: MetadataStructureCache.OptionFlags.Default);

			// Return the vault cache.
			return MetadataStructureCache.GetVaultCache(vault, refresh, options);
		} // GetMetadataStructureCache

		/// <summary>
		/// Creates the metadata structure cache event sink for the application.
		/// You should use this event sink to ensure requests to MetadataStructureCache
		/// return updated data.
		/// </summary>
		/// <param name="vault">The vault.</param>
		/// <param name="cache">The metadata structure cache</param>
		/// <returns>The event sink</returns>
		protected virtual IMetadataStructureCacheEventSink CreateMetadataStructureCacheEventSink(MFilesAPI.Vault vault, IMetadataStructureCacheUpdate cache)
		{
			return null;
		} // CreateMetadataStructureCacheEventSink

		/// <summary>
		/// Convert the environment so it have local vault reference inside.
		/// </summary>
		/// <param name="scriptEnv">Script environment</param>
		/// <returns>Eventhandler environment</returns>
		protected virtual SolviVio.Common.EventHandlerEnvironment GetEventHandlerEnvironment(ScriptEnvironment scriptEnv)
		{
			// Convert the environment
			SolviVio.Common.EventHandlerEnvironment env = ScriptEnvironment.GetEventHandlerEnvironment(scriptEnv);

			// Convert the vault
			if (env.Vault != null)
			{
				env.Vault = ConvertToLocalVault(env.Vault, false);
			} // if

			// Return the environment
			return env;
		} // GetEventHandlerEnvironment

		/// <summary>
		/// Convert the environment so it have local vault reference inside.
		/// </summary>
		/// <param name="scriptEnv">Script environment</param>
		/// <returns>Property environment</returns>
		protected virtual SolviVio.Common.PropertyEnvironment GetPropertyEnvironment(ScriptEnvironment scriptEnv)
		{
			// Convert the environment
			SolviVio.Common.PropertyEnvironment env = ScriptEnvironment.GetPropertyEnvironment(scriptEnv);

			// Convert the vault
			if (env.Vault != null)
			{
				env.Vault = ConvertToLocalVault(env.Vault, false);
			} // if

			// Return the environment
			return env;
		} // GetPropertyEnvironment

		/// <summary>
		/// Convert the environment so it have local vault reference inside.
		/// </summary>
		/// <param name="scriptEnv">Script environment</param>
		/// <returns>State environment</returns>
		protected virtual SolviVio.Common.StateEnvironment GetStateEnvironment(ScriptEnvironment scriptEnv)
		{
			// Convert the environment
			SolviVio.Common.StateEnvironment env = ScriptEnvironment.GetStateEnvironment(scriptEnv);

			// Convert the vault
			if (env.Vault != null)
			{
				env.Vault = ConvertToLocalVault(env.Vault, false);
			} // if

			// Return the environment
			return env;
		} // GetStateEnvironment

		/// <summary>
		/// Convert the environment so it have local vault reference inside.
		/// </summary>
		/// <param name="scriptEnv">Script environment</param>
		/// <returns>State transition environment</returns>
		protected virtual SolviVio.Common.StateTransitionEnvironment GetStateTransitionEnvironment(ScriptEnvironment scriptEnv)
		{
			// Convert the environment
			SolviVio.Common.StateTransitionEnvironment env = ScriptEnvironment.GetStateTransitionEnvironment(scriptEnv);

			// Convert the vault
			if (env.Vault != null)
			{
				env.Vault = ConvertToLocalVault(env.Vault, false);
			} // if

			// Return the environment
			return env;
		} // GetStateTransitionEnvironment
		#endregion Local vault helper methods

		/// <summary>
		/// GetPrivateMethodSources gives an opportunity to extending classes
		/// to provide a set of IMethodSource objects that can themselves be
		/// searched for M-Files SDK event handler methods, essentially providing
		/// a private method "include" capability. This method can be usefully overridden
		/// by extending classes but a derived class should *not* call the base classes 
		/// version from within their overridden methods.
		/// </summary>
		/// <returns></returns>
		protected virtual IEnumerable<IMethodSource> GetPrivateMethodSources()
		{
			yield break;
		} // GetPrivateMethodSources

		/// <summary>
		/// The first thing asserted is if status IS stable (It should be when script IS running)
		/// If it IS not stable, application was likely idle, stopped, uninitializing, ...
		/// If the application is not running then exception
		/// </summary>
		protected virtual void AssertApplicationInStableState(SolviVio.Common.EnvironmentBase env = null)
		{
			// Uninitializing is accepted, so handlers invoked while shutdown is in progress still
			// run. Every other state throws OperationCanceledException before any handler code is
			// reached.
			if (applicationRunningStatus != ApplicationRunningStatus.Running && applicationRunningStatus != ApplicationRunningStatus.Uninitializing)
			{
				throw new OperationCanceledException();
			} // if
		} // AssertApplicationInStableState

		/// <summary>
		/// Reinitializes the metadata structure cache if not already using
		/// auto-updating based on events.  Useful if you need to force an
		/// update of the cache after modifying metadata structure.
		/// </summary>
		/// <param name="vault">Get the latest data from this vault.</param>
		public virtual void ReinitializeMetadataStructureCache(MFilesAPI.Vault vault)
		{
			// If we are auto-updating the cache then there is no work to do.
			// Otherwise, likely we need to reinitialize the cache.
			if (MetadataStructureCache.IsVaultCacheAutoUpdating(vault))
				return;

			// Unwrap the vault.
			MFilesAPI.Vault unwrappedVault = vault;
			// The cache is rebuilt from the inner vault, so the wrapper does not read from its own
			// stale cache.
			if (unwrappedVault is MetadataCacheVault wrappedVault1)
				unwrappedVault = wrappedVault1.InnerVault;

			// Replace the cache on the vault.
			var cacheUpdater = this.GetMetadataStructureCache(unwrappedVault, true);
			// An existing sink is pointed at the new cache, so event updates reach it.
			if (cacheUpdater is IMetadataStructureCacheUpdate cacheUpdate && cacheEventSink != null)
				cacheEventSink.SetTargetCache(cacheUpdate);

			// Allow wrapped vaults to pick up changes.
			if (this.PermanentVault is MetadataCacheVault wrappedVault2)
				wrappedVault2.Initialize(wrappedVault2.InnerVault, cacheUpdater);

			// If the vault is not the permantent vault then we need to reinitialise it too.
			if (vault != this.PermanentVault)
			{
				// Yes we do.
				if (vault is MetadataCacheVault wrappedVault3)
					wrappedVault3.Initialize(wrappedVault3.InnerVault, cacheUpdater);
			}
		} // method ReinitializeMetadataStructureCache

		#region API for vault extension methods

		/// <summary>
		/// Add a new vault extension method by method identifier URL and vault extension method information
		/// 
		/// Vault extension methods are normally defined as attributes, but sometimes it can be needed to add methods at runtime (normally after vault application initialization)
		/// Note that this API can be used to add only methods that have not specified event handler proxy (thus associated event handler does not exist in M-Files).
		/// If mthod defines event hanlder proxy then it needs to be recreated with attributes.
		/// </summary>
		public void AddVaultExtensionMethod(String methodIdentifier, VaultExtensionMethodInfo methodInfo)
		{
			// Check that the application implements mechanism for adding vault extensions runtime
			if (((this is IUsesVaultExtensionMethods) == false) == true)
			{
				// Adding methods at runtime requires the application to implement
				// IUsesVaultExtensionMethods. This is what guarantees that the shared proxy
				// exists.
				throw new Exception("Vault Extension Methods are not enabled for this Vault Application." +
					"Make the Vault Application inherit IUsesVaultExtensionMethods to allow adding vault extension methods.");
			} // if

			// Check if the method could be added
			if (methodInfo.HasSeparateEventHandlerProxy)
			{
				// A runtime method cannot get its own vault proxy, so it must be reachable through
				// the shared proxy.
				throw new Exception("Vault Extension Methods that have a separate Event Handler Proxy can only be added by placing the VaultExtensionMethod attribute.");
			} // if

			// User identity cannot be used in a runtime-defined method
			if (methodInfo.VaultUserIdentity == Core.EventHandlerVaultUserIdentity.User)
			{
				throw new Exception("Vault Extension Methods that require user identity can only be added by placing the VaultExtensionMethod attribute.");
			} // if

			// Check for duplicate method names
			if (vaultExtensionMethods.ContainsKey(methodIdentifier) == true)
			{
				// Print a log entry with warning level to track duplicate methods
				SysUtils.ReportToEventLog(EventSourceIdentifier, "Re-defining extension method " + methodIdentifier + ".", EventLogEntryType.Warning);
			} // if

			// Add the method info to the vault extension methods
			// Note that multiple identifiers can be used for a single method info class.
			vaultExtensionMethods[methodIdentifier] = methodInfo;
		} // AddVaultExtensionMethod

		/// <summary>
		/// Remove a new vault extension method by method identifier URL
		/// 
		/// Vault extension methods are normally defined as attributes, but sometimes it can be needed to remove methods at runtime (normally after vault application initialization)
		/// Note that this API can be used to add only methods that have not specified event handler proxy (thus associated event handler does not exist in M-Files).
		/// If mthod defines event hanlder proxy then it needs to be removed by removing the attributes.
		/// </summary>
		public void RemoveVaultExtensionMethod(String methodIdentifier)
		{
			IVaultExtensionMethodInfo methodInfo;
			if (vaultExtensionMethods.TryGetValue(methodIdentifier, out methodInfo) == false)
			{
				// Removing an unknown identifier throws instead of being ignored.
				throw new NotFoundException();
			} // if

			// Check that individual methods can be removed
			if (methodInfo.HasSeparateEventHandlerProxy)
			{
				throw new Exception("Vault Extension Methods that have a separate Event Handler Proxy can only be removed by removing the VaultExtensionMethod attribute.");
			} // if

			// Remove the method info from the vault extension methods
			vaultExtensionMethods.Remove(methodIdentifier);
		} // RemoveVaultExtensionMethod
		#endregion API for vault extension methods

		#region API extensions for application logging

		/// <summary>
		/// Traces identification information for different parts of the system, as well as 
		/// user-defined information.
		/// </summary>
		public void TraceCustomEvent(Common.EventHandlerEnvironment env, string name)
		{
			ExecutionTracer.TraceCustomEvent(env.ActivityID.DisplayValue, name);
		} // TraceCustomEvent

		/// <summary>
		/// Returns true if the vault supports anonymous extension methods
		/// </summary>
		/// <param name="vault"></param>
		/// <returns></returns>
		public static bool IsAnonymousExtensionMethodSupported(MFilesAPI.Vault vault)
		{
			// Check version
			if (MFUtils.IsAtleast(vault.GetServerVersionOfVault(), 22, 11, 12033, 6))
			{
				return true;
			} // if

			return false;
		} // IsAnonymousExtensionMethodSupported
		#endregion API extensions for application logging

		#region Event handler proxy preservation

		/// <summary>
		/// Creates a new instance of the execution order preserver for event handlers to be used in Install and Uninstall.
		/// </summary>
		/// <returns>The execution order preserver</returns>
		protected virtual Core.EventHandlerExecutionOrderPreserver GetEventHandlerExecutionOrderPreserver()
		{
			// Create a new instance to the preserver
			return new Core.EventHandlerExecutionOrderPreserver(MFilesAPI.MFNamedValueType.MFNamedValueTypeVaultStructure, "Applications.UninstalledEventHandlerExecutionOrder");
		} // GetEventHandlerExecutionOrderPreserver

		#endregion Event handler proxy preservation

		/// <summary>The transaction controller used in GetTransactionRunner().</summary>
		private SolviVio.Core.VaultTransactionController transactionController = null;

		/// <summary>
		/// Gets a vault transaction runner.
		/// </summary>
		public virtual SolviVio.Core.IVaultTransactionRunner GetTransactionRunner()
		{
			if (null == this.transactionController)
			{
				// The controller is created lazily and reused until StartOperations clears it.
				this.transactionController = new SolviVio.Core.VaultTransactionController(
					this, "__InternalTransactionProxy");
			}

			return transactionController;
		}

		/// <summary>
		/// Gets the event handler prefix, used to derive the correct
		/// name for registering event handlers.
		/// </summary>
		protected virtual string GetEventHandlerPrefix()
		{
			// Create the event handler prefix
			return this.GetType().Namespace + ".";
		} // GetEventHandlerPrefix

		/// <summary>
		/// Sets the JSON representation of the vault's metadata cache.
		/// </summary>
		/// <param name="jsonCache"></param>
		public virtual void SetMetadataCache(string jsonCache)
		{
			// The cache JSON is static, so it is shared by every cache in this process; the
			// permanent wrapper is rebuilt so it picks up the new data.
			SolviVio.MetadataCache.MetadataStructureCache.CacheJson = jsonCache;
			(this.PermanentVault as SolviVio.MetadataCache.MetadataCacheVault)?.Rebuild();
		}

		/// <typeparam name="T">The type to sort.</typeparam>
		protected class MethodInfoPriorityComparer<T> : IComparer<T> where T : IMethodInfoBase
		{
			/// <summary>
			/// Compares 2 instances of <typeparamref name="T"/>.
			/// </summary>
			/// <param name="l">The 'left' instance to compare</param>
			/// <param name="r">The 'right' instance to compare</param>
			/// <returns>A negative number if l has the higher priority, a positive number if r has the higher priority, else 0.</returns>
			public virtual int Compare(T l, T r)
			{
				// A higher Priority sorts first. List.Sort is not stable, so handlers with equal
				// priority have no guaranteed order.
				if (l.Priority > r.Priority)
					return -1;

				if (l.Priority < r.Priority)
					return 1;

				return 0;
			}
		}
	}
}
