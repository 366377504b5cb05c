using System;
using System.Collections.Generic;
using CyviRel.Extensibility.Applications;

namespace CyviRel.Extensibility.ExternalObjectTypes
{
	/// <summary>
	/// Column types of a data source (the ADO data type numbers).
	/// </summary>
	[Serializable]
	public enum ColumnType
	{
		None = 0,
		SmallInt = 2,
		Integer = 3,
		Single = 4,
		Double = 5,
		FloatingPointNumber = Double,
		Currency = 6,
		Date = 7,
		BSTR = 8,
		Boolean = 11,
		IUnknown = 13,
		Decimal = 14,
		TinyInt = 16,
		UnsignedTinyInt = 17,
		UnsignedSmallInt = 18,
		UnsignedInt = 19,
		BigInt = 20,
		UnsignedBigInt = 21,
		Guid = 72,
		Char = 129,
		WChar = 130,
		DefaultText = WChar,
		Numeric = 131,
		DBDate = 133,
		DBTime = 134,
		DBTimeStamp = 135,
		Timestamp = DBTimeStamp,
		DBTime2 = 145,
		VarNumeric = 139
	}

	/// <summary>
	/// What a source column is mapped to.
	/// </summary>
	[Serializable]
	public enum ColumnMappingType
	{
		Ignore = 0,
		Property = 1,
		ObjectId = 2,
		ObjectID = ObjectId,
		Owner = 3,
		ObjectOwner = Owner,
		NameOrTitle = 4,
		ValueListItem = NameOrTitle,
		Parent = 5,
		ValueListParent = Parent
	}

	/// <summary>
	/// Maps one source column of a data source to the vault.
	/// </summary>
	[Serializable]
	public abstract class ColumnMapping
	{
		/// <summary>Target of a column that is not used.</summary>
		public const int PSEUDOPROPERTYDEF_IGNORE = -1;

		/// <summary>Target of the column holding the external id.</summary>
		public const int PSEUDOPROPERTYDEF_OBJECTID = -2;

		/// <summary>Target of the column holding the owner.</summary>
		public const int PSEUDOPROPERTYDEF_OWNER = -3;

		/// <summary>Target of the column holding the parent of a value list item.</summary>
		public const int VLI_PROPERTYDEF_PARENT = -4;

		public abstract string SourceColumnName { get; set; }

		public abstract int SourceType { get; set; }

		public abstract ColumnMappingType MappingType { get; set; }

		public abstract int? TargetPropertyDefId { get; set; }

		public abstract bool Update { get; set; }

		public abstract bool Insert { get; set; }

		public abstract int Ordinal { get; set; }

		/// <summary>
		/// Copies the values of another mapping.
		/// </summary>
		public virtual void CopyFrom(ColumnMapping columnMapping)
		{
			this.SourceColumnName = columnMapping.SourceColumnName;
			this.SourceType = columnMapping.SourceType;
			this.MappingType = columnMapping.MappingType;
			this.TargetPropertyDefId = columnMapping.TargetPropertyDefId;
			this.Update = columnMapping.Update;
			this.Insert = columnMapping.Insert;
			this.Ordinal = columnMapping.Ordinal;
		}
	}

	/// <summary>
	/// Declares one external object type connection.
	/// </summary>
	public abstract class ExternalObjectTypeDeclaration : MarshalByRefObject
	{
		public abstract bool Enabled { get; }

		public abstract string DisplayName { get; }

		public abstract int? ObjectTypeId { get; }

		public abstract int GetItemBatchSize { get; }
	}

	/// <summary>
	/// One row of a data source.
	/// </summary>
	[Serializable]
	public abstract class DataItem
	{
		public virtual object[] GetValues(int[] columnOrdinals)
		{
			object[] values = new object[columnOrdinals.Length];
			for (int i = 0; i < columnOrdinals.Length; i++)
				values[i] = GetValue(columnOrdinals[i]);
			return values;
		}

		public abstract object GetValue(int columnOrdinal);
	}

	/// <summary>
	/// A row kept in a dictionary keyed by column ordinal.
	/// </summary>
	[Serializable]
	public class DataItemSimple : DataItem
	{
		private readonly Dictionary<int, object> values;

		public DataItemSimple(Dictionary<int, object> values = null)
		{
			this.values = values ?? new Dictionary<int, object>();
		}

		public override object GetValue(int columnOrdinal)
		{
			return values[columnOrdinal];
		}
	}

	/// <summary>
	/// A connection to a data source of an external object type, as the server uses it.
	/// </summary>
	public interface IExternalObjectTypeConnection : IDisposable
	{
		List<ColumnDefinition> GetAvailableColumns();

		void PrepareForDataRetrieval();

		void SetColumnsToRetrieve(int[] columnOrdinals);

		int GetItemCount();

		List<DataItem> GetFirstItems(int maxItems, out bool moreAvailable);

		List<DataItem> GetMoreItems(int maxItems, out bool moreAvailable);

		bool CanGetOneItem();

		DataItem GetOneItem(int columnOrdinalExtId, string externalId);

		void SetMaxItemsToRetrieve(int maxItemsToRetrieve);

		void SetTimestampRangeToRetrieve(bool rangeMinSpecified, DateTime rangeMinUtc, bool rangeMaxSpecified, DateTime rangeMaxUtc);

		bool IsPartialResultSet();

		List<string> GetDeletedItems(out bool moreAvailable);

		void CompletedDataRetrieval();

		void CloseConnection();

		void Interrupt();

		bool CanUpdate();

		bool ValidateUpdateStatement(List<ColumnDefinition> updatedColumns);

		void UpdateItem(string extid, List<ColumnValue> values, List<ColumnValue> previousValues);

		bool CanInsert();

		bool CanReturnIdOnInsert();

		bool ValidateInsertStatement(List<ColumnDefinition> insertedColumns);

		string InsertItem(List<ColumnValue> values);

		bool CanDelete();

		bool ValidateDeleteStatement(ColumnDefinition extidColumn);

		void DeleteItem(ColumnValue extid);
	}

	/// <summary>
	/// A service that serves the data of external object types.
	/// </summary>
	public interface IExternalObjectTypeService
	{
		IEnumerable<string> GetConnectionIds(IOperationContext operationContext, bool refresh);
	}
}
