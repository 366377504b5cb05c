using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client.Rank
{
	/// <summary>
	/// Request class for rank calls
	/// </summary>
	public class RankRequest : BaseRequest
	{
		///<summary>
		/// Query containing ranking information.
		///</summary>
		public string Context { get; set; }

		/// <summary>
		///  List of available object properties which can be ranked.
		/// </summary>
		public IEnumerable<PropertyDefinition> Properties { get; set; }
	}
}
