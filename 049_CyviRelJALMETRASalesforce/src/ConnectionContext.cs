/*
 * Holds per-connection query state: the data access object, current entity, filter, picklist,
 * retrieval limit, optional UTC date range and the requested columns, whose setter also keeps a
 * by-name index.
 */
using System;
using System.Collections.Generic;

namespace CyviRel.JALMETRA.Salesforce
{
    class ConnectionContext
    {

        List<RequestedColumn> m_columns;
        Dictionary<int, RequestedColumn> m_columnMap = new Dictionary<int, RequestedColumn>();
        Dictionary<string, RequestedColumn> m_columnsByName = new Dictionary<string, RequestedColumn>();

        /// <summary>
        /// Sets MaxItemsToRetrieve to -1, marks neither date bound as given and clears the filter;
        /// the UTC bounds keep DateTime.MinValue until they are set.
        /// </summary>
        public ConnectionContext()
        {
            this.MaxItemsToRetrieve = -1;
            this.RangeMinSpecified = false;
            this.RangeMaxSpecified = false;
            this.Filter = null;
        }

        public SalesforceDao Dao
        {
            get;
            set;
        }

        public string CurrentEntity
        {
            get;
            set;
        }

        public Filter Filter
        {
            get;
            set;
        }

        public string Picklist
        {
            get;
            set;
        }

        public int MaxItemsToRetrieve
        {
            get;
            set;
        }

        public Boolean RangeMinSpecified
        {
            get;
            set;
        }

        public DateTime RangeMinUTC
        {
            get;
            set;
        }

        public Boolean RangeMaxSpecified
        {
            get;
            set;
        }

        public DateTime RangeMaxUTC
        {
            get;
            set;
        }

        public List<RequestedColumn> RequestedColumns
        {
            get { return this.m_columns; }

            // Rebuilds the name index from scratch before storing the list; with duplicate names
            // the later column wins, and a null list throws after the index is cleared but before
            // m_columns changes.
            set
            {
                m_columnsByName.Clear();
                foreach (RequestedColumn column in value)
                {
                    m_columnsByName[column.Name] = column;
                }
                m_columns = value;
            }
        }

        public Dictionary<int, RequestedColumn> ColumnMap => m_columnMap;
    }
}
