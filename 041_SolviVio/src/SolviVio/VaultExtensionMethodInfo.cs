/*
 * Wraps one method as a vault extension method, either one that returns a string or an anonymous
 * one whose object result is cast to AnonymousExtensionMethodResult. The event handler type given
 * to the first constructor decides which delegate is created; Execute calls the string delegate
 * and ExecuteAnonymous the other. Unless the required access is MFVaultAccessNone, both first
 * check the caller's session against it and throw UnauthorizedAccessException on failure. After
 * that they call the method with trace and log entries around it, and rethrow any exception once
 * it has been reported.
 */
using SolviVio.Common;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using System;
using System.Reflection;

namespace SolviVio
{

	/// <summary>
	/// A class that holds information about a single vault extension method found in the code.
	/// </summary>
	public class VaultExtensionMethodInfo
		: IVaultExtensionMethodInfo
	{
		// The method to use to facilitate running the event type.
		public delegate string VaultExtensionMethod(EventHandlerEnvironment environment);
		/// <summary>
		/// The first constructor sets this only for MFEventHandlerAppExtensionMethod, while the
		/// second constructor always sets it from the delegate it is given.
		/// </summary>
		protected VaultExtensionMethod vaultExtensionMethod = null;

		// The method to use to facilitate running the action.
		public delegate object VaultAnonymousExtensionMethod(EventHandlerEnvironment environment);
		protected VaultAnonymousExtensionMethod vaultAnonymousExtensionMethod = null;

		public bool HasSeparateEventHandlerProxy { get; set; }
		/// <summary>
		/// Both constructors overwrite this default with the access they are passed.
		/// </summary>
		protected MFVaultAccess requiredVaultAccess = MFVaultAccess.MFVaultAccessChangeObjectSecurity;
		protected MFEventHandlerType eventHandlerType = MFEventHandlerType.MFEventHandlerAppExtensionMethod;
		public MFEventHandlerType GetEventHandlerType { get => this.eventHandlerType; }
		/// <summary>
		/// Fixed at 0, so every vault extension method has the same priority.
		/// </summary>
		public virtual int Priority { get => 0; }
		public virtual string LogString { get; protected set; }
		public virtual SolviVio.Core.EventHandlerVaultUserIdentity VaultUserIdentity { get; protected set; }

		private ILogger log = LogManager.GetLogger(typeof(VaultExtensionMethodInfo));

		/// <summary>
		/// For an event handler type that is neither the plain nor the anonymous extension method,
		/// no delegate is created, but the other settings are still stored.
		/// </summary>
		public VaultExtensionMethodInfo(MethodInfo methodInfo, object instance, MFVaultAccess requiredVaultAccess, bool hasSeparateEventHandlerProxy, SolviVio.Core.EventHandlerVaultUserIdentity vaultUserIdentity = SolviVio.Core.EventHandlerVaultUserIdentity.Default, MFEventHandlerType eventHandlerType = MFEventHandlerType.MFEventHandlerAppExtensionMethod)
		{
			// Create delegate to the method.
			if (eventHandlerType == MFEventHandlerType.MFEventHandlerAppExtensionMethod)
				this.vaultExtensionMethod = (VaultExtensionMethod)Delegate.CreateDelegate(typeof(VaultExtensionMethod), instance, methodInfo);
			else if (eventHandlerType == MFEventHandlerType.MFEventHandlerAnonymousAppExtensionMethod)
				this.vaultAnonymousExtensionMethod = (VaultAnonymousExtensionMethod)Delegate.CreateDelegate(typeof(VaultAnonymousExtensionMethod), instance, methodInfo);

			// Set the log string.
			this.LogString = methodInfo.DeclaringType.Name + "." + methodInfo.Name;

			// Set variables
			this.requiredVaultAccess = requiredVaultAccess;
			this.HasSeparateEventHandlerProxy = hasSeparateEventHandlerProxy;
			this.VaultUserIdentity = vaultUserIdentity;
			this.eventHandlerType = eventHandlerType;
		}

		/// <summary>
		/// Takes an already built string-returning delegate, so no reflection is needed, and leaves
		/// HasSeparateEventHandlerProxy and VaultUserIdentity unset.
		/// </summary>
		public VaultExtensionMethodInfo(VaultExtensionMethod method, object instance, MFVaultAccess requiredVaultAccess, MFEventHandlerType eventHandlerType = MFEventHandlerType.MFEventHandlerAppExtensionMethod)
		{
			// Create delegate to the method.
			this.vaultExtensionMethod = method;

			// Set the log string.
			this.LogString = method.Method.DeclaringType.Name + "." + method.Method.Name;
			
			// Set variables.
			this.requiredVaultAccess = requiredVaultAccess;
			this.eventHandlerType = eventHandlerType;
		}

		public virtual string Execute(EventHandlerEnvironment environment, IExecutionTrace trace)
		{
			// Verify vault access.
			if (this.requiredVaultAccess != MFVaultAccess.MFVaultAccessNone)
			{
				// The access check runs before tracing and logging, so a refused call leaves no
				// trace entries.
				if (null == environment.CurrentUserSessionInfo)
					throw new UnauthorizedAccessException();
				if (!environment.CurrentUserSessionInfo.CheckVaultAccess(requiredVaultAccess))
					throw new UnauthorizedAccessException();
			}

			string result = null;
			try
			{
				trace?.TraceBeforeExtensionMethod(environment.ActivityID.DisplayValue, this.LogString);
				this.log?.Trace($"Calling extension method: {this.LogString}");

				// Whatever the method returns, including null, is handed back unchanged.
				result = this.vaultExtensionMethod(environment);

				trace?.TraceAfterExtensionMethod(environment.ActivityID.DisplayValue, this.LogString);
				this.log?.Trace($"Extension method returned.");
			}
			catch (ScriptCancellationException)
			{
				trace?.TraceAfterExtensionMethod(environment.ActivityID.DisplayValue, this.LogString, $"Extension method was cancelled.");
				this.log?.Trace($"Extension method was cancelled.");
				throw;
			}
			catch (Exception e)
			{
				// Call the trace interface.
				trace?.TraceAfterExtensionMethod(environment.ActivityID.DisplayValue, this.LogString, e.Message);

				// Log.
				this.log?.Warn(e, $"Extension method failed. {this.LogString}");

				// Re-throw.
				throw;
			}

			return result;
		}

		public virtual AnonymousExtensionMethodResult ExecuteAnonymous(EventHandlerEnvironment environment, IExecutionTrace trace)
		{
			// Verify vault access.
			if (this.requiredVaultAccess != MFVaultAccess.MFVaultAccessNone)
			{
				if (null == environment.CurrentUserSessionInfo)
					throw new UnauthorizedAccessException();
				if (!environment.CurrentUserSessionInfo.CheckVaultAccess(requiredVaultAccess))
					throw new UnauthorizedAccessException();
			}

			// The access check above is the same one Execute uses.
			AnonymousExtensionMethodResult result = null;

			try
			{
				trace?.TraceBeforeExtensionMethod(environment.ActivityID.DisplayValue, this.LogString);
				this.log?.Trace($"Calling anonymous extension method: {this.LogString}");

				// A non-null result that is not an AnonymousExtensionMethodResult raises
				// InvalidCastException inside the try, so it is traced, logged as a failure and
				// rethrown like any other error.
				result = (AnonymousExtensionMethodResult)this.vaultAnonymousExtensionMethod(environment);

				trace?.TraceAfterExtensionMethod(environment.ActivityID.DisplayValue, this.LogString);
				this.log?.Trace($"Anonymous extension method returned.");
			}
			catch (ScriptCancellationException)
			{
				trace?.TraceAfterExtensionMethod(environment.ActivityID.DisplayValue, this.LogString, $"Anonymous extension method was cancelled.");
				this.log?.Trace($"Anonymous extension method was cancelled.");
				throw;
			}
			catch (Exception e)
			{
				// Call the trace interface.
				trace?.TraceAfterExtensionMethod(environment.ActivityID.DisplayValue, this.LogString, e.Message);

				// Log.
				this.log?.Warn(e, $"Anonymous extension method failed. {this.LogString}");

				// Re-throw.
				throw;
			}

			// Reached only when the method and the cast both succeeded.
			return result;
		}
	}
}
