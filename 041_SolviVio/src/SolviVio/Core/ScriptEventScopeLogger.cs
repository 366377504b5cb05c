using System;
using MFilesAPI;
using System.Linq;
using System.Collections.Generic;
using SolviVio.Common;
using SolviVio.Configuration.Logging;

// Disable warnings about missing XML comments.
#pragma warning disable 1591

namespace SolviVio.Core
{
	/// <summary>
	/// Script helper class for managing the log contexts for certain M-Files eventing script environments.
	/// </summary>
	public class ScriptEventScopeLogger
    {
		/// <summary>
		/// Logger.
		/// </summary>
		private SolviVio.Configuration.Logging.ILogger Log
        {
            get
            {
                // A new logger is looked up on every access instead of being cached in a field, so
                // every trace call pays for the lookup.
                return
					SolviVio.Configuration.Logging.LogManager.GetLogger
					(
						typeof(ScriptEventScopeLogger)
					);
            }
        }

		#region EnvironmentBase logging

		/// <summary>
		/// Defines the environmental log context for a given environment.
		/// </summary>
		/// <param name="env">The environment.</param>
		/// <returns>Returns the environmental log context for a given environment, or null if no thread context exists.</returns>
		protected virtual Dictionary<string, object> GetEnvironmentBaseLogContext(EnvironmentBase env)
        {
			// When no logging system or thread context is present, callers get null and skip
			// building the context, so every derived Get*LogContext must tolerate a null result.
			if (SolviVio.Configuration.Logging.LogManager.Current?.ThreadContext == null)
				return null;

            // IMPORTANT: Do not try to resolve any information from vault as it could cost us performance. Use info only already available from the environment.
            var result = new Dictionary<string, object>()
            {
				{ "mf-activity", env.ActivityID?.GetValueAsUnlocalizedText()},
				{ "mf-trans-master", env.MasterTransactionID?.GetValueAsUnlocalizedText()},
				{ "mf-trans-parent", env.ParentTransactionID?.GetValueAsUnlocalizedText()},
				{ "mf-trans-current", env.CurrentTransactionID?.GetValueAsUnlocalizedText()},
				{ "mf-user-current", env.CurrentUserID},
				{ "mf-user-session", env.Vault?.SessionInfo?.UserID ?? -102 },
            };

			// ObjVer is null for events that are not tied to an object version; the object keys
			// are then left out, or filled in from ObjID by the event handler override.
			if (env.ObjVer != null)
			{
				// Both the version string and the ID string are stored so that log entries can be
				// matched either on an exact version or on any version of the same object.
				result.Add("mf-objver", MFUtils.ObjVerString(env.ObjVer));
				result.Add("mf-objid", MFUtils.ObjIDString(env.ObjVer.ObjID));
			}

			// Derived methods add "mf-event-handler" and similar keys through Dictionary.Add,
			// which throws on a duplicate key, so the base context must never already contain
			// them.
			return result;
        }

		/// <summary>
		/// Applies the log context to the current thread and writes the trace messages.
		/// </summary>
		/// <param name="context">The log context.</param>
		/// <param name="messages">The trace messages.</param>
		/// <returns>Returns the scope of the log context, or null if no thread context exists.</returns>
		private IDisposable ApplyLogContext(Dictionary<string, object> context, IEnumerable<FormattableString> messages)
		{
			// The dictionary is passed as a read-only collection of pairs, and a null context is
			// handed on as it is. The scope returned here must be disposed by the caller to remove
			// these keys from the thread again.
			var scope = LogManager.Current?.ThreadContext?.Set((IReadOnlyCollection<KeyValuePair<string, object>>)context);
			// The messages are written after the context is set so that the trace lines carry the
			// new keys. ToArray runs the iterator at this point, so any property it reads is
			// evaluated now even when trace logging is off.
			this.Log.Trace(messages.ToArray());
			return scope;
		}

		#endregion

		#region EventHandlerEnvironment logging

		/// <summary>
		/// Defines the environmental log context for an EventHandlerEnvironment.
		/// </summary>
		/// <param name="env">The event handler environment.</param>
		/// <returns>Returns a dictionary, or null if no thread context exists.</returns>
		protected virtual Dictionary<string, object> GetEventHandlerLogContext(EventHandlerEnvironment env)
		{
			// The base context carries the shared environment keys, and the event-specific keys
			// are added on top of it only when it is not null.
			var result = this.GetEnvironmentBaseLogContext(env);
			if (result != null)
			{
				result.Add("mf-event-handler", env.Type);
				// ObjID is used only when there is no ObjVer, because the base context has already
				// added "mf-objid" in that case and a second Add would throw.
				if (env.ObjVer == null && env.ObjID != null)
					result.Add("mf-objid", MFUtils.ObjIDString(env.ObjID));
			}
			return result;
		}

		/// <summary>
		/// Defines the trace messages for an EventHandlerEnvironment.
		/// </summary>
		/// <param name="env">The event handler environment.</param>
		/// <returns>The messages.</returns>
		protected virtual IEnumerable<FormattableString> GetEventHandlerLogMessage(EventHandlerEnvironment env)
		{
			// The environment is formatted through the FormattableString, so a registered
			// sensitivity filter for EventHandlerEnvironment can shape this text. The event
			// handler environment filter below is one such filter.
			yield return $"Processing event handler. {env}";
		}

		/// <summary>
		/// Stores the environmental log context for an EventHandlerEnvironment.
		/// </summary>
		/// <param name="env">The event handler environment.</param>
		/// <returns>Returns the scope of the log context. The return value might be null if no thread context exists at the time.</returns>
		public virtual IDisposable SetEventHandlerLogContext(EventHandlerEnvironment env)
        {
			// Context building and message building are separate virtual methods, so a subclass
			// can change one of them without the other.
			return this.ApplyLogContext(this.GetEventHandlerLogContext(env), this.GetEventHandlerLogMessage(env));
		}

		#endregion

		#region Extension method logging

		/// <summary>
		/// Defines the environmental log context for an EventHandlerEnvironment with the extension method information.
		/// </summary>
		/// <param name="env">The event handler environment.</param>
		/// <returns>Returns a dictionary, or null if no thread context exists.</returns>
		protected virtual Dictionary<string, object> GetExtensionMethodLogContext(EventHandlerEnvironment env)
		{
			var result = this.GetEnvironmentBaseLogContext(env);
			if (result != null)
			{
				// Both kinds of extension method share one key and are told apart by the prefix.
				// For example, a method named Foo gives "ExtMethod:Foo", or "AnonExtMethod:Foo"
				// for the anonymous kind.
				var prefix = env.EventType == MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod ? "AnonExtMethod" : "ExtMethod";
				result.Add("mf-event-handler", prefix + ":" + env.VaultExtensionMethodName);
			}
			return result;
		}

		/// <summary>
		/// Defines the trace messages for an extension method call.
		/// </summary>
		/// <param name="env">The event handler environment.</param>
		/// <returns>The messages.</returns>
		protected virtual IEnumerable<FormattableString> GetExtensionMethodLogMessage(EventHandlerEnvironment env)
		{
			// The user ID is logged in a separate message from the method name, so a subclass that
			// overrides this method decides for itself whether to include it.
			var eventType = env.EventType == MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod ? "anonymous extension method" : "extension method";
			yield return $"Processing {eventType} '{env.VaultExtensionMethodName}'. ";
			yield return $"CurrentUser:{env.CurrentUserID}";
		}

		/// <summary>
		/// Stores the environmental log context for an EventHandlerEnvironment with the extension method information.
		/// </summary>
		/// <param name="env">The event handler environment.</param>
		/// <returns>Returns the scope of the log context. The return value might be null if no thread context exists at the time.</returns>
		public virtual IDisposable SetExtensionMethodLogContext(EventHandlerEnvironment env)
        {
			return this.ApplyLogContext(this.GetExtensionMethodLogContext(env), this.GetExtensionMethodLogMessage(env));
        }
        #endregion

        #region State action logging

		/// <summary>
		/// Defines the environmental log context for a StateEnvironment with the state action information.
		/// </summary>
		/// <param name="env">The state environment.</param>
		/// <returns>Returns a dictionary, or null if no thread context exists.</returns>
		protected virtual Dictionary<string, object> GetStateActionLogContext(StateEnvironment env)
		{
			var result = this.GetEnvironmentBaseLogContext(env);
			if (result != null)
			{
				result.Add("mf-event-handler", "StateAction");
				result.Add("mf-state", env.StateID);
			}
			return result;
		}

		/// <summary>
		/// Defines the trace messages for a state action.
		/// </summary>
		/// <param name="env">The state environment.</param>
		/// <returns>The messages.</returns>
		protected virtual IEnumerable<FormattableString> GetStateActionLogMessage(StateEnvironment env)
		{
			yield return $"Processing state action. ";
			// The ":l" format on ObjVer is passed on to whatever formatter handles ObjVer in the
			// log; the same format is used in every state and property message.
			yield return $"{env.ObjVer:l}, State:{env.StateID}, CurrentUser:{env.CurrentUserID}";
		}

        /// <summary>
        /// Stores the environmental log context for an EventHandlerEnvironment with the state action information.
		/// </summary>
        /// <param name="env">The event handler environment.</param>
        /// <returns>Returns the scope of the log context. The return value might be null if no thread context exists at the time.</returns>
		public virtual IDisposable SetStateActionLogContext(StateEnvironment env)
        {
			return this.ApplyLogContext(this.GetStateActionLogContext(env), this.GetStateActionLogMessage(env));
        }
        #endregion
        #region Transition handler logging

		/// <summary>
		/// Defines the environmental log context for a StateTransitionEnvironment with the transition information.
		/// </summary>
		/// <param name="env">The state transition environment.</param>
		/// <returns>Returns a dictionary, or null if no thread context exists.</returns>
		protected virtual Dictionary<string, object> GetTransitionLogContext(StateTransitionEnvironment env)
		{
			var result = this.GetEnvironmentBaseLogContext(env);
			if (result != null)
			{
				result.Add("mf-event-handler", "StateTransitionTrigger");
				result.Add("mf-state", env.StateID);
				result.Add("mf-transition", env.StateTransitionID);
				// The initial next state is the target at the time the trigger is evaluated, not
				// necessarily the state the object ends up in.
				result.Add("mf-next-state", env.InitialNextStateID);
			}
			return result;
		}

		/// <summary>
		/// Defines the trace messages for a state transition trigger.
		/// </summary>
		/// <param name="env">The state transition environment.</param>
		/// <returns>The messages.</returns>
		protected virtual IEnumerable<FormattableString> GetTransitionLogMessage(StateTransitionEnvironment env)
		{
			yield return $"Evaluating state transition trigger. ";
			// The three fragments are written as separate messages, so each one can be formatted
			// and filtered on its own.
			yield return $"{env.ObjVer:l}, Transition:{env.StateTransitionID}, ";
			yield return $"FromState:{env.StateID}, ToState:{env.InitialNextStateID}";
		}

        /// <summary>
        /// Stores the environmental log context for an StateTransitionEnvironment with the transition information.
		/// </summary>
        /// <param name="env">The event handler environment.</param>
        /// <returns>Returns the scope of the log context. The return value might be null if no thread context exists at the time.</returns>
		public virtual IDisposable SetTransitionLogContext(StateTransitionEnvironment env)
        {
			return this.ApplyLogContext(this.GetTransitionLogContext(env), this.GetTransitionLogMessage(env));
        }

        #endregion

        #region State PreCondition logging

		/// <summary>
		/// Defines the environmental log context for a StateEnvironment with the PreCondition information.
		/// </summary>
		/// <param name="env">The state environment.</param>
		/// <returns>Returns a dictionary, or null if no thread context exists.</returns>
		protected virtual Dictionary<string, object> GetStatePreConditionLogContext(StateEnvironment env)
		{
			var result = this.GetEnvironmentBaseLogContext(env);
			if (result != null)
			{
				result.Add("mf-event-handler", "StatePreConditions");
				result.Add("mf-state", env.StateID);
			}
			return result;
		}

		/// <summary>
		/// Defines the trace messages for a state pre-condition check.
		/// </summary>
		/// <param name="env">The state environment.</param>
		/// <returns>The messages.</returns>
		protected virtual IEnumerable<FormattableString> GetStatePreConditionLogMessage(StateEnvironment env)
		{
			yield return $"Checking state pre-conditions. ";
			yield return $"{env.ObjVer:l}, State:{env.StateID}, CurrentUser:{env.CurrentUserID}";
		}

        /// <summary>
        /// Stores the environmental log context for an StateEnvironment with the PreCondition information.
        /// </summary>
        /// <param name="env">The state environment.</param>
        /// <returns>Returns the scope of the log context. The return value might be null if no thread context exists at the time.</returns>
		public virtual IDisposable SetStatePreConditionLogContext(StateEnvironment env)
        {
			return this.ApplyLogContext(this.GetStatePreConditionLogContext(env), this.GetStatePreConditionLogMessage(env));
        }
		#endregion

		#region State PostCondition logging

		/// <summary>
		/// Defines the environmental log context for a StateEnvironment with the PostCondition information.
		/// </summary>
		/// <param name="env">The state environment.</param>
		/// <returns>Returns a dictionary, or null if no thread context exists.</returns>
		protected virtual Dictionary<string, object> GetStatePostConditionLogContext(StateEnvironment env)
		{
			var result = this.GetEnvironmentBaseLogContext(env);
			if (result != null)
			{
				result.Add("mf-event-handler", "StatePostConditions");
				result.Add("mf-state", env.StateID);
			}
			return result;
		}

		/// <summary>
		/// Defines the trace messages for a state post-condition check.
		/// </summary>
		/// <param name="env">The state environment.</param>
		/// <returns>The messages.</returns>
		protected virtual IEnumerable<FormattableString> GetStatePostConditionLogMessage(StateEnvironment env)
		{
			yield return $"Checking state post-conditions. ";
			yield return $"{env.ObjVer:l}, State:{env.StateID}, CurrentUser:{env.CurrentUserID}";
		}

		/// <summary>
		/// Stores the environmental log context for an StateEnvironment with the PostCondition information.
		/// </summary>
		/// <param name="env">The state environment.</param>
		/// <returns>Returns the scope of the log context. The return value might be null if no thread context exists at the time.</returns>
		public virtual IDisposable SetStatePostConditionLogContext(StateEnvironment env)
        {
			return this.ApplyLogContext(this.GetStatePostConditionLogContext(env), this.GetStatePostConditionLogMessage(env));
        }
        #endregion

        #region AutoNumberProperty logging

		/// <summary>
		/// Defines the environmental log context for a PropertyEnvironment with the automatic number information.
		/// </summary>
		/// <param name="env">The property environment.</param>
		/// <returns>Returns a dictionary, or null if no thread context exists.</returns>
		protected virtual Dictionary<string, object> GetAutoNumberPropertyLogContext(PropertyEnvironment env)
		{
			var result = this.GetEnvironmentBaseLogContext(env);
			if (result != null)
			{
				result.Add("mf-event-handler", "PropertyAutoNumber");
				// PropertyDefinition is dereferenced without a null check, so every property
				// handler environment must supply it. The same applies to the message methods.
				result.Add("mf-prop-def", env.PropertyDefinition.ID);
			}
			return result;
		}

		/// <summary>
		/// Defines the trace messages for an automatic number calculation.
		/// </summary>
		/// <param name="env">The property environment.</param>
		/// <returns>The messages.</returns>
		protected virtual IEnumerable<FormattableString> GetAutoNumberPropertyLogMessage(PropertyEnvironment env)
		{
			yield return $"Calculating automatic number property value. ";
			yield return $"{env.ObjVer:l}, PropertyDef:{env.PropertyDefinition.ID}, CurrentUser:{env.CurrentUserID}";
		}

        /// <summary>
        /// Stores the environmental log context for an AutoNumberPropertyEnvironment with the property information.
        /// </summary>
        /// <param name="env">The property environment.</param>
        /// <returns>Returns the scope of the log context. The return value might be null if no thread context exists at the time.</returns>
		public virtual IDisposable SetAutoNumberPropertyLogContext(PropertyEnvironment env)
        {
			return this.ApplyLogContext(this.GetAutoNumberPropertyLogContext(env), this.GetAutoNumberPropertyLogMessage(env));
        }
        #endregion

        #region SimpleCustomProperty logging

		/// <summary>
		/// Defines the environmental log context for a PropertyEnvironment with the custom value information.
		/// </summary>
		/// <param name="env">The property environment.</param>
		/// <returns>Returns a dictionary, or null if no thread context exists.</returns>
		protected virtual Dictionary<string, object> GetCustomPropertyValueLogContext(PropertyEnvironment env)
		{
			var result = this.GetEnvironmentBaseLogContext(env);
			if (result != null)
			{
				result.Add("mf-event-handler", "PropertyCustomValue");
				result.Add("mf-prop-def", env.PropertyDefinition.ID);
			}
			return result;
		}

		/// <summary>
		/// Defines the trace messages for a custom property value calculation.
		/// </summary>
		/// <param name="env">The property environment.</param>
		/// <returns>The messages.</returns>
		protected virtual IEnumerable<FormattableString> GetCustomPropertyValueLogMessage(PropertyEnvironment env)
		{
			yield return $"Calculating custom property value. ";
			yield return $"{env.ObjVer:l}, PropertyDef:{env.PropertyDefinition.ID}, CurrentUser:{env.CurrentUserID}";
		}

        /// <summary>
        /// Stores the environmental log context for an AutoNumberPropertyEnvironment with the property information.
        /// </summary>
        /// <param name="env">The property environment.</param>
        /// <returns>Returns the scope of the log context. The return value might be null if no thread context exists at the time.</returns>
        public virtual IDisposable SetCustomPropertyValueLogContext(PropertyEnvironment env)
        {
			return this.ApplyLogContext(this.GetCustomPropertyValueLogContext(env), this.GetCustomPropertyValueLogMessage(env));
        }
        #endregion

        #region ValidationProperty logging

		/// <summary>
		/// Defines the environmental log context for a PropertyEnvironment with the validation information.
		/// </summary>
		/// <param name="env">The property environment.</param>
		/// <returns>Returns a dictionary, or null if no thread context exists.</returns>
		protected virtual Dictionary<string, object> GetPropertyValidationLogContext(PropertyEnvironment env)
		{
			var result = this.GetEnvironmentBaseLogContext(env);
			if (result != null)
			{
				result.Add("mf-event-handler", "PropertyValidation");
				result.Add("mf-prop-def", env.PropertyDefinition.ID);
			}
			return result;
		}

		/// <summary>
		/// Defines the trace messages for a property value validation.
		/// </summary>
		/// <param name="env">The property environment.</param>
		/// <returns>The messages.</returns>
		protected virtual IEnumerable<FormattableString> GetPropertyValidationLogMessage(PropertyEnvironment env)
		{
			yield return $"Validating property value. ";
			yield return $"{env.ObjVer:l}, PropertyDef:{env.PropertyDefinition.ID}, CurrentUser:{env.CurrentUserID}";
		}

        /// <summary>
        /// Stores the environmental log context for an PropertyEnvironment with the property information.
        /// </summary>
        /// <param name="env">The property environment.</param>
        /// <returns>Returns the scope of the log context. The return value might be null if no thread context exists at the time.</returns>
		public virtual IDisposable SetPropertyValidationLogContext(PropertyEnvironment env)
        {
			return this.ApplyLogContext(this.GetPropertyValidationLogContext(env), this.GetPropertyValidationLogMessage(env));
        }
        #endregion
    }
}
