using CyviRel.ServerBackends.Common.Model;
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client.Extract
{
	/// <summary>
	/// Request for indexing value list items.
	/// </summary>
	public class ValueListIndexRequest
	{
		/// <summary>
		/// The operation id for separate insert/update calls
		/// </summary>
		public int OperationId { get; set; }

		/// <summary>
		/// Whether the current update/insert is the last one of the operation
		/// </summary>
		public bool OperationComplete { get; set; }

		/// <summary>
		/// Items to index
		/// </summary>
		public IEnumerable<ValueListItem> ValueListItems { get; set; }

		/// <summary>
		/// Value list item
		/// </summary>
		public class ValueListItem
		{
			///<summary>
			/// The value list ID in M-Files. 
			///</summary>
			public int ValueListId { get; set; }

			///<summary>
			/// The value list item ID in M-Files. 
			///</summary>
			public int ValueListItemId { get; set; }

			///<summary>
			/// Name of the value list item
			///</summary>
			public string Name { get; set; }

			///<summary>
			/// List of properties and values
			///</summary>
			public IEnumerable<PropertyValue> PropertyValues { get; set; }
		}
	}
}
