using CyviRel.ServerBackends.Common.Model;
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client.Extract
{
	/// <summary>
	/// Target property in the additional-properties catalog. Catalog entries include
	/// properties and views already eligible for the object's class plus properties the
	/// caller opted into via the catalog_extra setting.
	/// </summary>
	public class PropertyCatalogEntry
	{
		/// <summary>
		/// The target's ID in M-Files.
		/// </summary>
		public int Id { get; set; }

		/// <summary>
		/// The target's name as shown in M-Files. Used at suggestion-storage time.
		/// </summary>
		public string Name { get; set; }
		
		/// <summary>
		/// Prompt-only: alternate names that should resolve to this target. e.g.
		/// "Invoice Total" / "Amount Due" / "Balance Due" may all match a single
		/// "Total Amount" property.
		/// </summary>
		public IEnumerable<string> Aliases { get; set; }

		/// <summary>
		/// The target's data type.
		/// </summary>
		public PropertyDataType DataType { get; set; }
		
		/// <summary>
		/// The identifier of the value list that the target is based upon, if applicable.
		/// </summary>
		public int? ValueListId { get; set; }
	}
}
