using System;

namespace SolviVio.Common
{
	/// <summary>
	/// The concrete StateTransitionAttribute type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class StateTransitionAttribute
		: ScriptAttributeBase
		, IStateTransitionAttribute
	{
		/// <summary>
		/// Identifier of the state transition to add an event handler for.
		/// </summary>
		public Configuration.MFIdentifier StateTransition { get; protected set; }

		/// <summary>
		/// Checks if the state transition attribute matches the current environment.
		/// </summary>
		/// <param name="context">The environment being checked.</param>
		/// <returns>True if the environment passed has a matching state transition, object type and class.</returns>
		public bool MatchesEnvironment(IStateTransitionEnvironment context)
		{
			// State transition must be a match.
			this.StateTransition.Resolve(context.Vault, typeof(MFilesAPI.StateTransition));
			if (context.StateTransitionID != this.StateTransition.ID)
				return false;

			// Check that the object-type matches our expectation, if we expect one.
			this.objectTypeIdentifier.Resolve(context.Vault, typeof(MFilesAPI.ObjType));
			if (this.objectTypeIdentifier.Empty == false)
			{
				if (context.ObjVer == null || context.ObjVer.Type != this.objectTypeIdentifier.ID)
					return false;
			}

			// Check that the class matches our expectation, if we expect one.
			this.classIdentifier.Resolve(context.Vault, typeof(MFilesAPI.ObjectClass));
			if (this.classIdentifier.Empty == false)
			{
				if (context.ObjVer == null || context.GetObjectClass() != this.classIdentifier.ID)
					return false;
			}

			// The attribute matches the environment.
			return true;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="stateTransitionAlias">The state transition being checked by a binding.</param>
		protected StateTransitionAttribute(string stateTransitionAlias)
		{
			this.ObjectType = null;
			this.Class = null;
			this.StateTransition = new Configuration.MFIdentifier(stateTransitionAlias);
		}
	}

	/// <summary>
	/// The automatic state transition trigger attribute, which is used for tagging methods that decide whether an automatic transition is taken.
	/// </summary>
	public class AutomaticStateTransitionTriggerAttribute
		: StateTransitionAttribute
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="stateTransitionAlias">The state transition being checked by a binding.</param>
		public AutomaticStateTransitionTriggerAttribute(string stateTransitionAlias)
			: base(stateTransitionAlias)
		{
		}
	}
}
