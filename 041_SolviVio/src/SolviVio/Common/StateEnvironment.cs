using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Trivial environment implementation for state contexts.
	/// </summary>
	public class StateEnvironment
		: EnvironmentBase
		, IStateEnvironment
	{
		/// <summary>
		/// The property values.
		/// </summary>
		public MFilesAPI.PropertyValues PropertyValues
		{
			get
			{
				if (this.propertyValuesLocalClone == null
					&& this.PropertyValuesExternal != null)
				{
					// The property values are copied once, on first read.
					this.propertyValuesLocalClone = ((MFilesAPI.PropertyValues)this.PropertyValuesExternal).ToLocal();
				}
				return this.propertyValuesLocalClone;
			}
		}
		/// <summary>
		/// The property values, as an external object.
		/// </summary>
		public object PropertyValuesExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.PropertyValues propertyValuesLocalClone;
		/// <summary>
		/// The current state ID.
		/// </summary>
		public int StateID { get; set; }
		/// <summary>
		/// The initial next state ID.
		/// </summary>
		public int InitialNextStateID { get; set; }
	}
}
