using CyviRel.ServerBackends.Common.Model;
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client.Chat
{
	/// <summary>
	/// Object information
	/// </summary>
	public class ObjectInformation
	{
		/// <summary>
		/// The object
		/// </summary>
		public ObjVer ObjVer { get; set; }

		/// <summary>
		/// File information
		/// </summary>
		public IEnumerable<ObjectFile> ObjectFiles { get; set; }

		/// <summary>
		/// Property values of the object
		/// </summary>
		public IEnumerable<PropertyValue> PropertyValues { get; set; }
	}
}
