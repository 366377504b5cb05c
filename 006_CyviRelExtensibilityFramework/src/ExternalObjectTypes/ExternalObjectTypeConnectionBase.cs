using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    /// <summary>
    /// Kind of external object type abstraction.
    /// </summary>
    public abstract class ExternalObjectTypeConnectionBase : MarshalByRefObject, IExternalObjectTypeConnectionV2
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="config">The configuration object for this connection.</param>
        /// <param name="stopToken">What to use when deciding to abort. </param>
        protected ExternalObjectTypeConnectionBase(ExternalObjectTypeConfiguration config, CancellationToken stopToken)
        {
            // A null configuration leaves the declaration null and PlaceholderOnly false.
            this.Declaration = config?.Declaration;
            this.PlaceholderOnly = config?.PlaceholderOnly ?? false;
            this.StopToken = stopToken;
        }


        /// <summary>
        /// Gets a list of columns available for mapping from the external source.
        /// </summary>
        /// <returns>A list of available columns.</returns>
        public abstract List<ColumnDefinition> GetAvailableColumns();

        /// <summary>
        /// Gets the declaration.
        /// </summary>
        public ExternalObjectTypeDeclaration Declaration { get; set; }

        /// <summary>
        /// For IExternalObjectTypeConnection compatibility reasons.
        /// </summary>
        protected IEnumerator<DataItem> dataItemEnumerator;

        /// <summary>
        /// Gets the stop token. This is what is used to indicate abort.
        /// </summary>
        protected CancellationToken StopToken { get; }

        /// <inheritdoc/>
		public virtual void PrepareForDataRetrieval()
        {
            // Not needed
        }

        /// <inheritdoc/>
		public virtual void SetColumnsToRetrieve(int[] columnOrdinals)
        {
            // Not needed; we read everything everytime
        }

        /// <summary>
        /// Whether the configuration only represents an autodetected placeholder.
        /// </summary>
        public bool PlaceholderOnly { get; protected set; }

        /// <summary>
        /// Gets items from the source.
        /// </summary>
        /// <returns>The data items.</returns>
        public abstract IEnumerable<DataItem> GetItems();

        /// <inheritdoc/>
        public virtual int GetItemCount()
        {
            // Drops any paging run in progress, since counting enumerates the source again from
            // the start.
            this.dataItemEnumerator?.Dispose();
            this.dataItemEnumerator = null;

            // Reads every item to count them; the base gives no cheaper count.
            return this.GetItems().Count();
        }

        /// <inheritdoc/>
        public List<DataItem> GetFirstItems(int maxItems, out bool moreAvailable)
        {
            this.dataItemEnumerator?.Dispose();
            this.dataItemEnumerator = null;
            // Each call starts a fresh enumeration, discarding the previous position.
            this.dataItemEnumerator = this.GetItems().GetEnumerator();
            // A positive limit set through SetMaxItemsToRetrieve caps the batch size; -1 or 0
            // means no cap.
            if (this.maxItemsToRetrieve > 0 && this.maxItemsToRetrieve < maxItems)
            {
                maxItems = this.maxItemsToRetrieve;
            }
            return this.GetMoreItems(maxItems, out moreAvailable);
        }

        /// <inheritdoc/>
        public List<DataItem> GetMoreItems(int maxItems, out bool moreAvailable)
        {
            List<DataItem> items = new List<DataItem>();

            moreAvailable = false;
            // Applies the cap again, since GetMoreItems can be called on its own.
            if (this.maxItemsToRetrieve > 0 && this.maxItemsToRetrieve < maxItems)
            {
                maxItems = this.maxItemsToRetrieve;
            }

            // Checked after the cap, so a cap is never the cause of a non-positive size unless
            // maxItems already was.
            if (maxItems <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxItems), "Must be more than zero.");

            if (this.dataItemEnumerator == null)
                throw new Exception("GetFirstItems must be called first.");

            // The assignment inside the condition records whether MoveNext found an item; stopping
            // on the count leaves it true even if the source has no more.
            while (items.Count < maxItems &&
                (moreAvailable = this.dataItemEnumerator.MoveNext()))
            {
                items.Add(this.dataItemEnumerator.Current);
            }

            // Ended enumeration is released, so a further GetMoreItems throws until GetFirstItems
            // is called again.
            if (!moreAvailable)
            {
                this.dataItemEnumerator?.Dispose();
                this.dataItemEnumerator = null;
            }

            return items;
        }

        /// <inheritdoc/>
        public virtual bool CanGetOneItem()
        {
            return false;
        }

        /// <inheritdoc/>
        public virtual DataItem GetOneItem(int columnOrdinalExtId, string externalId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Internal kludge. This will be removed in API-breaking release.
        /// </summary>
        protected int maxItemsToRetrieve = -1;

        /// <inheritdoc/>
		public virtual void SetMaxItemsToRetrieve(int maxItemsToRetrieve)
        {
            this.maxItemsToRetrieve = maxItemsToRetrieve;
        }

        /// <inheritdoc/>
		public virtual void SetTimestampRangeToRetrieve(bool rangeMinSpecified, DateTime rangeMinUtc, bool rangeMaxSpecified, DateTime rangeMaxUtc)
        {
            // Not needed; we read everything everytime
        }

        /// <inheritdoc/>
        public virtual bool IsPartialResultSet()
        {
            return false;
        }

        /// <inheritdoc/>
		public virtual List<string> GetDeletedItems(out bool moreAvailable)
        {
            moreAvailable = false;
            return new List<string>();
        }

        /// <inheritdoc/>
		public virtual void CompletedDataRetrieval()
        {
            // Not needed
        }

        /// <inheritdoc/>
		public void CloseConnection()
        {
            // Releases the paging enumerator before the subclass closes its source, since the
            // enumerator may still read from it.
            this.dataItemEnumerator?.Dispose();
            this.dataItemEnumerator = null;
            this.CloseConnectionImpl();
        }

        /// <summary>
        /// Closes the connection to the external object type source.
        /// </summary>
        public abstract void CloseConnectionImpl();

        /// <summary>
        /// Used to determine that a particular value is supposed to be ignored.
        /// </summary>
        protected static readonly string Ignore = "ignore";

        /// <inheritdoc />
        public virtual void Interrupt()
        {
        }

        /// <inheritdoc/>
        public virtual bool CanUpdate()
        {
            return false;
        }

        /// <inheritdoc/>
        public virtual bool ValidateUpdateStatement(List<ColumnDefinition> updatedColumns)
        {
            return false;
        }

        /// <inheritdoc/>
        public virtual void UpdateItem(string extid, List<ColumnValue> values, List<ColumnValue> previousValues)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        public virtual bool CanInsert()
        {
            return false;
        }

        /// <inheritdoc/>
        public virtual bool CanReturnIdOnInsert()
        {
            return false;
        }

        /// <inheritdoc />
        public virtual bool ValidateInsertStatement(List<ColumnDefinition> insertedColumns)
        {
            return false;
        }

        /// <inheritdoc/>
        [Obsolete("Use the version with the title parameter.")]
        public string InsertItem(List<ColumnValue> values)
        {
            // Obsolete overload passes an empty title to the current one.
            return this.InsertItem(values, "");
        }

        /// <inheritdoc/>
        public virtual string InsertItem(List<ColumnValue> values, string title)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        public virtual bool CanDelete()
        {
            return false;
        }

        /// <inheritdoc/>
        public virtual bool ValidateDeleteStatement(ColumnDefinition extidColumn)
        {
            return false;
        }

        /// <inheritdoc/>
        public virtual void DeleteItem(ColumnValue extid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Disposes this object (and closes the connection, if it has not been closed).
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Disposes this object (and closes the connection, if it has not been closed).
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only on explicit disposal; there is no finalizer in this class.
                this.CloseConnection();
            }
        }
    }
}
