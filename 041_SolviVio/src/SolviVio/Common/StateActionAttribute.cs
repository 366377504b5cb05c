namespace SolviVio.Common
{
	/// <summary>
	/// The state action attribute, which is used for tagging methods that contain state action logic.
	/// </summary>
	public class StateActionAttribute
		: StateAttribute
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="stateAlias">The state being modified or checked by a binding.</param>
		public StateActionAttribute(string stateAlias)
			: base(stateAlias, AttributeType.StateAction)
		{
		}
	}

	/// <summary>
	/// The state pre-conditions attribute, which is used for tagging methods that contain state pre-conditions logic.
	/// </summary>
	public class StatePreConditionsAttribute
		: StateAttribute
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="stateAlias">The state being modified or checked by a binding.</param>
		public StatePreConditionsAttribute(string stateAlias)
			: base(stateAlias, AttributeType.StatePreConditions)
		{
		}
	}

	/// <summary>
	/// The state post-conditions attribute, which is used for tagging methods that contain state post-conditions logic.
	/// </summary>
	public class StatePostConditionsAttribute
		: StateAttribute
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="stateAlias">The state being modified or checked by a binding of this attribute.</param>
		public StatePostConditionsAttribute(string stateAlias)
			: base(stateAlias, AttributeType.StatePostConditions)
		{
		}
	}
}
