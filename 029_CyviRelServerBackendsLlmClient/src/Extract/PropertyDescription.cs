using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client.Extract
{
	///<summary>
	/// Property which can be extracted, with its description.
	///</summary>
	public class PropertyDescription : PropertyDefinition
	{
		///<summary>
		/// Description of the property.
		///</summary>
		public string Description { get; set; }

		///<summary>
		/// The ids of the classes the property is restricted to.
		///</summary>
		public IEnumerable<int> ClassRestrictionIds { get; set; }
	}
}
