using CyviRel.ServerBackends.Common.Model;

namespace CyviRel.ServerBackends.Llm.Client
{
	///<summary>
	/// Describes a property which should be extracted.
	///</summary>
	public class PropertyDefinition
	{
		///<summary>
		/// The property's id in M-Files. 
		///</summary>
		public int Id { get; set; }

		///<summary>
		/// The property's name in M-Files. 
		///</summary>
		public string Name { get; set; }

		///<summary>
		/// The data type of the property in M-Files.
		///</summary>
		public PropertyDataType DataType { get; set; }

		/// <summary>
		/// If this property is a multiline text property, how should the value be treated.
		/// </summary>
		public PropertyContentType? ContentType { get; set; }

		/// <summary>
		/// The identifier of the value list that the property is based upon.
		/// </summary>
		public int? ValueListId { get; set; }
	}
}
