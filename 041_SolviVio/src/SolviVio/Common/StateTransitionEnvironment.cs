using System;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Represents the environment for a state transition event handler.
	/// </summary>
	public class StateTransitionEnvironment
		: EnvironmentBase
		, IStateTransitionEnvironment
	{
		#region UsingVAFInternals

		/// <summary>
		/// Defines the property values externally.
		/// </summary>
		public object PropertyValuesExternal { private get; set; }

		/// <summary>
		/// Caches the local copy made from PropertyValuesExternal on the first read, so every later
		/// read returns that same instance.
		/// </summary>
		private PropertyValues propertyValuesLocalClone;
		/// <summary>
		/// Object version data.
		/// </summary>
		public PropertyValues PropertyValues
		{
			get
			{
				// Converts only once. Setting PropertyValuesExternal after the first successful
				// read does not replace the cached copy. While the external value is unset, this
				// returns null.
				if (null == this.propertyValuesLocalClone
					&& null != this.PropertyValuesExternal)
				{
					// PropertyValuesExternal must hold a PropertyValues instance, otherwise the
					// cast throws InvalidCastException.
					this.propertyValuesLocalClone = ((PropertyValues)this.PropertyValuesExternal).ToLocal();
				}
				return this.propertyValuesLocalClone;
			}
		}

		/// <summary>
		/// The next state ID by state transition.
		/// </summary>
		public int InitialNextStateID { get; set; }

		#endregion UsingVAFInternals

		#region PublicMembers

		/// <summary>
		/// Gets or sets the state ID of the object.
		/// </summary>
		public int StateID { get; set; }

		/// <summary>
		/// Gets or sets the defined 'state_transition' ID (VaultStructureType.StateTransition).
		/// </summary>
		public int StateTransitionID { get; set; }

		#endregion PublicMembers
	}
}
