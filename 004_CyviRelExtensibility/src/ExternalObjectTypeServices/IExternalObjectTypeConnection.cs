using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.ExternalObjectTypeServices
{
  /// <summary>
  /// A connection to an external content database.
  /// </summary>
  public interface IExternalObjectTypeConnection
  {
    /// <summary>
    /// Prepare for use for a SELECT operation.
    /// </summary>
    /// <param name="selectStatement">The selection statement.</param>
    void PrepareForDataRetrieval( string selectStatement );
    
    /// <summary>
    /// Set the columns to be retrieved.
    /// </summary>
    /// <param name="columnOrdinals">The ordinals of the columns to return.</param>
    /// <seealso cref="GetAvailableColumns"/>
    void SetColumnsToRetrieve( int[] columnOrdinals );

    /// <summary>
    /// Gets the available columns.
    /// </summary>
    List<ColumnDefinition> GetAvailableColumns();

    /// <summary>
    /// Retrieves the items. <see cref="SetColumnsToRetrieve"/> will have been called to 
    /// set the columns to return, and <see cref="PrepareForDataRetrieval"/> to prepare
    /// to retrieve the rows.
    /// </summary>
    /// <returns>
    /// The items for M-Files to import.
    /// </returns>
    List<DataItem> GetItems();

    /// <summary>
    /// Callers should check this before using GetOneItem.
    /// </summary>
    bool CanGetOneItem();
    /// <summary>
    /// The externalId is matched against the column at columnOrdinalExtId.
    /// </summary>
    DataItem GetOneItem( int columnOrdinalExtId, string externalId );

		/// <summary>
		/// Sets the maximum items to retrieve.
		/// </summary>
		/// <param name="maxItemsToRetrieve">The maximum items to retrieve.</param>
    void SetMaxItemsToRetrieve(int maxItemsToRetrieve);

		/// <summary>
		/// Sets the timestamp range to retrieve.
		/// </summary>
		/// <param name="rangeMinSpecified">if set to <c>true</c> [range minimum specified].</param>
		/// <param name="rangeMinUtc">The range minimum UTC.</param>
		/// <param name="rangeMaxSpecified">if set to <c>true</c> [range maximum specified].</param>
		/// <param name="rangeMaxUtc">The range maximum UTC.</param>
		void SetTimestampRangeToRetrieve(bool rangeMinSpecified, DateTime rangeMinUtc, bool rangeMaxSpecified, DateTime rangeMaxUtc);

		/// <summary>
		/// This will be called after <see cref="GetItems"/> has been called with all the
		/// items it could return.
		/// </summary>
		/// <returns><c>true</c> if the result set is not the complete set of items, otherwise <c>false</c>.</returns>
		/// <remarks>
		/// Any rows that remain in M-Files will be assumed to be deleted from the external DB, but if
		/// more rows were available, then only the ones we've seen should be treated as being deleted.
		/// </remarks>
		bool IsPartialResultSet();

    /// <summary>
    /// The items that have been deleted.
    /// </summary>
    List<string> GetDeletedItems(out bool moreAvailable);

		/// <summary>
		/// Called when the data retrieval operation has been completed.
		/// </summary>
		void CompletedDataRetrieval();

    /// <summary>
    /// Closes the connection.
    /// </summary>
    void CloseConnection();

		/// <summary>
		/// Cancels the operation.
		/// </summary>
		void Interrupt();

		/// <summary>
		/// Callers should check this before validating or running an update.
		/// ValidateUpdateStatement lets the statement and its affected columns be checked before
		/// UpdateItem runs.
		/// </summary>
		bool CanUpdate();
		bool ValidateUpdateStatement(string updateStatement, IList<ColumnDefinition> updatedColumns);
		/// <summary>
		/// The row is identified by extid. Both the new values and the previous values are supplied
		/// for that row.
		/// </summary>
		void UpdateItem(string updateStatement, string extid, IList<ColumnValue> values, IList<ColumnValue> previousValues);

		/// <summary>
		/// Callers should check this before validating or running an insert.
		/// </summary>
		bool CanInsert();
		/// <summary>
		/// Reports whether InsertItem can return the new row's identifier.
		/// </summary>
		bool CanReturnIdOnInsert();
		bool ValidateInsertStatement(string insertStatement, IList<ColumnDefinition> insertedColumns);
		string InsertItem(string insertStatement, IList<ColumnValue> values);

		/// <summary>
		/// Callers should check this before validating or running a delete.
		/// </summary>
		bool CanDelete();
		bool ValidateDeleteStatement(string deleteStatement, ColumnDefinition extidColumn);
		/// <summary>
		/// The row to delete is identified by the value of its extid column.
		/// </summary>
		void DeleteItem(string deleteStatement, ColumnValue extid);
  }
}
