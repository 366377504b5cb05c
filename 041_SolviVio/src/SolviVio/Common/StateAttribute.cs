using MFilesAPI;
using System;

namespace SolviVio.Common
{
	/// <summary>
	/// The concrete StateAttribute type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class StateAttribute
		: ScriptAttributeBase
		, IStateAttribute
	{
		/// <summary> The different types of state attributes. </summary>
		public enum AttributeType
		{
			/// <summary> State action attribute. </summary>
			StateAction,
			/// <summary> State preconditions attribute. </summary>
			StatePreConditions,
			/// <summary> State postconditions attribute. </summary>
			StatePostConditions
		}

		/// <summary>
		/// The type for the attribute.
		/// </summary>
		public AttributeType Type { get; set; }

		/// <summary>
		/// Identifier of the state to add an event handler for.
		/// </summary>
		public Configuration.MFIdentifier State { get; protected set; }

		/// <summary>
		/// Checks if the state attribute matches the current environment.
		/// </summary>
		/// <param name="context">The environment being checked.</param>
		/// <returns>True if the environment passed was an object event with a matching state, object version, and class.</returns>
		public bool MatchesEnvironment(IStateEnvironment context)
		{
			// State must be a match.
			this.State.Resolve(context.Vault, typeof(MFilesAPI.State));
			// The state must always match. Only object type and class can be left unrestricted.
			if (context.StateID != this.State.ID)
				return false;

			// Check that the object-type matches our expectation, if we expect one.
			this.objectTypeIdentifier.Resolve(context.Vault, typeof(MFilesAPI.ObjType));
			if (this.objectTypeIdentifier.Empty == false)
			{
				// With an object type restriction set, there must be an object version of that
				// type.
				if (context.ObjVer == null || context.ObjVer.Type != this.objectTypeIdentifier.ID)
					return false;
			}

			// Check that the class matches our expectation, if we expect one.
			this.classIdentifier.Resolve(context.Vault, typeof(MFilesAPI.ObjectClass));
			if (this.classIdentifier.Empty == false)
			{
				// GetObjectClass returns -1 when the object cannot be loaded, so no set class
				// matches then.
				if (context.ObjVer == null || context.GetObjectClass() != this.classIdentifier.ID)
					return false;
			}

			// The attribute matches the environment.
			return true;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="stateAlias">The state being modified or checked by a binding.</param>
		/// <param name="type">The specific binding </param>
		protected StateAttribute(string stateAlias, AttributeType type)
		{
			this.ObjectType = null;
			this.Class = null;
			// The alias is resolved only at match time, against the vault of the context.
			this.State = new Configuration.MFIdentifier(stateAlias);
			this.Type = type;
		}
	}
}
