/*
 * Gives external object type connections a base class in which only column discovery, item
 * retrieval and closing are required, while every optional capability starts switched off.
 * Retrieval-tuning hooks do nothing, capability checks and statement validators return false, and
 * the single-item, update, insert and delete operations throw NotImplementedException. A subclass
 * enables a feature by overriding its capability check, its validator and its operation together.
 * Deriving from MarshalByRefObject lets callers in another application domain use an instance by
 * reference rather than by a serialized copy.
 */
using System;
using System.Collections.Generic;
using CyviRel.Extensibility.ExternalObjectTypes;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypeServices
{
    public abstract class ExternalObjectTypeConnectionBase : MarshalByRefObject, IExternalObjectTypeConnection
    {
        public abstract List<ColumnDefinition> GetAvailableColumns();

        public abstract List<DataItem> GetItems();

        public abstract void CloseConnection();

        /// <summary>
        /// Holds the last statement passed to PrepareForDataRetrieval, for subclasses to read when
        /// they build results in GetItems. It stays null if that method never ran or an override
        /// skipped the base call.
        /// </summary>
        protected string SelectStatement { get; set; }

        public virtual void PrepareForDataRetrieval(string selectStatement)
        {
            this.SelectStatement = selectStatement;
        }

        public virtual void SetColumnsToRetrieve(int[] columnOrdinals)
        {
        }

        public virtual bool CanGetOneItem()
        {
            // Returning false tells callers not to use GetOneItem, whose default implementation
            // throws.
            return false;
        }


        public virtual DataItem GetOneItem(int columnOrdinalExtId, string externalId)
        {
            throw new NotImplementedException();
        }

        public virtual void SetMaxItemsToRetrieve(int maxItemsToRetrieve)
        {
        }

        public virtual void SetTimestampRangeToRetrieve(
            bool rangeMinSpecified,
            DateTime rangeMinUtc,
            bool rangeMaxSpecified,
            DateTime rangeMaxUtc)
        {
        }


        public virtual bool IsPartialResultSet()
        {
            return false;
        }


        /// <summary>
        /// Reports no deletions, and setting moreAvailable to false ends any loop that keeps
        /// calling while more items are available.
        /// </summary>
        public virtual List<string> GetDeletedItems(out bool moreAvailable)
        {
            moreAvailable = false;
            return new List<string>();
        }


        public virtual void CompletedDataRetrieval()
        {
        }


        public virtual void Interrupt()
        {
        }


        public virtual bool CanUpdate()
        {
            return false;
        }

        public virtual bool ValidateUpdateStatement(string updateStatement, List<ColumnDefinition> updatedColumns)
        {
            return false;
        }

        public virtual void UpdateItem(
            string updateStatement,
            string extid,
            List<ColumnValue> values,
            List<ColumnValue> previousValues)
        {
            throw new NotImplementedException();
        }


        public virtual bool CanInsert()
        {
            return false;
        }

        public virtual bool CanReturnIdOnInsert()
        {
            return false;
        }

        public virtual bool ValidateInsertStatement(string insertStatement, List<ColumnDefinition> insertedColumns)
        {
            return false;
        }

        public virtual string InsertItem(string insertStatement, List<ColumnValue> values)
        {
            throw new NotImplementedException();
        }


        public virtual bool CanDelete()
        {
            return false;
        }

        public virtual bool ValidateDeleteStatement(string deleteStatement, ColumnDefinition extidColumn)
        {
            return false;
        }

        public virtual void DeleteItem(string deleteStatement, ColumnValue extid)
        {
            throw new NotImplementedException();
        }
    }
}
