/*
 * Connects to Salesforce through a data-access object (the Dao) and exposes its records to the
 * external object type framework. Reads, writes, deletes and deleted-item lookups are all handed
 * to that Dao. The constructor reads the configuration, builds a ConnectionContext, and logs in
 * through OpenConnection, unless the configuration is a placeholder. The framework is expected to
 * call PrepareForDataRetrieval first, to set the entity, picklist, filter and columns.
 * SetTimestampRangeToRetrieve and SetMaxItemsToRetrieve add a time window and an item limit.
 * GetItems and IsPartialResultSet then read the shared context to choose a full fetch or a partial
 * fetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.Framework.ExternalObjectTypes;
using SolviVio.Configuration.Logging;

namespace CyviRel.JALMETRA.Salesforce
{
	public class DataSourceConnection : ExternalObjectTypeConnectionBase
	{
		public DataSourceConnection(ExternalObjectTypeConfiguration<ConfigurationRoot> config, CancellationToken stopToken)
			: base(config, stopToken)
		{
			// Create the logging context for this connection
			this.LoggingContext = LogManager.GetLogger<DataSourceConnection>()
				.BeginLoggingContext($"{config.DisplayName}");

			// Any failure in setup is logged with this connection's display name. It is rethrown
			// with a bare throw, so the original stack trace is kept.
			try
			{
				this.Config = config;

				// For a placeholder configuration, Context is left null. Every later call that
				// runs ValidateContext then throws InvalidOperationException.
				if (PlaceholderOnly)
					return;

				// A time zone is passed to the Dao only when the custom time zone option is
				// chosen; otherwise null is passed.
				string timeZone = null;
				if (Config.CustomConfiguration.DateAndTimeValueHandlingOption ==
				    DateAndTimeValueOption.UseCustomTimeZone)
				{
					timeZone = Config.CustomConfiguration.CustomTimeZone;
					LogManager.GetLogger<DataSourceConnection>().Info($"Custom time zone: {timeZone}.");
				}

				this.Context = new ConnectionContext
				{
					Dao = new SalesforceDao(Config.CustomConfiguration.MyDomain.MyDomainUrl,
						Config.CustomConfiguration.MyDomain.MyDomainSandboxUrl, timeZone, Config.CustomConfiguration.QueryBatchSize)
				};

				// OpenConnection builds its own ConnectionContext and logs in. The Dao that is
				// used from here on is the one it creates.
				OpenConnection();
			}
			catch (Exception e)
			{
				this.LoggingContext.Error(e);
				throw;
			}
		}

		private ConnectionContext Context { get; set; }

        protected ExternalObjectTypeConfiguration<ConfigurationRoot> Config { get; set; }

		protected ILoggingContext LoggingContext { get; }

		private void OpenConnection()
		{
			// This assignment changes a static ServicePointManager setting. It applies to every
			// HTTP connection in the process, not just this one, and restricts outgoing
			// connections to TLS 1.1 and 1.2.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            // The Salesforce API login expects the user's security token appended directly to the
            // password, with no separator.
            var password = this.Config.CustomConfiguration.Password + this.Config.CustomConfiguration.Token;

            // Null when the proxy is turned off, in which case Login gets no proxy.
            var proxy = CreateWebProxy();

            string timeZone = null;
			if (Config.CustomConfiguration.DateAndTimeValueHandlingOption == DateAndTimeValueOption.UseCustomTimeZone)
			{
				timeZone = Config.CustomConfiguration.CustomTimeZone;
			}

			this.Context = new ConnectionContext
			{
				Dao = new SalesforceDao(Config.CustomConfiguration.MyDomain.MyDomainUrl,
					Config.CustomConfiguration.MyDomain.MyDomainSandboxUrl, timeZone, Config.CustomConfiguration.QueryBatchSize)
			};

            // After a successful login, the Dao is expected to report IsReady, which
            // ValidateContext checks.
            this.Context.Dao.Login(Config.CustomConfiguration.Username,
                password, Config.CustomConfiguration.UseSandbox, proxy);
		}

		public override void Interrupt()
        {
            base.Interrupt();
		}

		public override void PrepareForDataRetrieval()
		{
			try
			{
				// The object type is checked before the context. A configuration with no object
				// type fails with an ArgumentException, even when the connection is a placeholder.
				if (string.IsNullOrEmpty(this.Config.CustomConfiguration.ObjectType))
					throw new ArgumentException("Salesforce object type is not defined in the configuration.");

				this.ValidateContext();

				// CurrentEntity must be set here, because GetAvailableColumns, GetItems,
				// GetOneItem and GetDeletedItems all query against it.
				this.Context.CurrentEntity = this.Config.CustomConfiguration.ObjectType;

				if (!this.Config.CustomConfiguration.ColumnsToFetch.Any())
					throw new ArgumentException("Salesforce columns/fields have not been defined in the configuration.");

				// Copied into the context even when empty. An empty picklist is what selects the
				// normal object path in GetItems and GetDeletedItems.
				this.Context.Picklist = this.Config.CustomConfiguration.Picklist;
				if (!string.IsNullOrEmpty(this.Config.CustomConfiguration.Picklist))
				{
					this.LoggingContext.Debug($"Picklist: '{this.Config.CustomConfiguration.Picklist}'.");
				}

				this.Context.Filter = new Filter(this.Config.CustomConfiguration.IncludeFilter,
					this.Config.CustomConfiguration.ExcludeFilter);

				this.LoggingContext.Debug(
					$"Include filter: '{this.Config.CustomConfiguration.IncludeFilter}'.");
				this.LoggingContext.Debug(
					$"Exclude filter: '{this.Config.CustomConfiguration.ExcludeFilter}'.");

				this.LoggingContext.Debug(
					$"Requested columns: '{string.Join(", ", this.Config.CustomConfiguration.ColumnsToFetch)}'.");
				this.Context.RequestedColumns = this.Config.CustomConfiguration.ColumnsToFetch
					.Select(x => new RequestedColumn(x)).ToList();
			}
			catch (Exception e)
			{
				this.LoggingContext.Error(e);
				throw;
			}
		}

		/// <summary>
		/// Builds one column per requested column, in the order they were requested. It asks the
		/// Dao for each field's Salesforce type, so PrepareForDataRetrieval must have run first.
		/// </summary>
		public override List<ColumnDefinition> GetAvailableColumns()
		{
			try
			{
				this.ValidateContext();
				// Ordinals start at 1. For the columns Name, Phone, CreatedDate, the ordinals are
				// 1, 2 and 3.
				var ordinal = 1;

				var columns = new List<ColumnDefinition>();
				ColumnType columnType = ColumnType.DefaultText;

				foreach (var requestedColumn in this.Context.RequestedColumns)
				{
					columnType = GetColumnType(this.Context.CurrentEntity, requestedColumn.Name);

					var newColumn = new ColumnDefinition
					{
						Type = columnType,
						Ordinal = ordinal++,
						Name = requestedColumn.Name
					};
					columns.Add(newColumn);
					LogManager.GetLogger<DataSourceConnection>().Debug($"Column #{newColumn.Ordinal}: {newColumn.Name} ({newColumn.Type}).");
				}

				return columns;
			}
			catch (Exception e)
			{
				this.LoggingContext.Error(e);
				throw;
			}
		}

		/// <summary>
		/// Chooses one of four retrievals: picklist values, a full query of the entity, a filtered
		/// time-range query, or the Dao's update-time-based lookup.
		/// </summary>
		public override IEnumerable<DataItem> GetItems()
		{
			try
			{
				this.LoggingContext.Info($"Getting items.");

				this.ValidateContext();

				// If no filter was built, it counts as having no filters rather than causing an
				// error.
				var hasFilters = this.Context.Filter?.HasFilters() ?? false;

				// A picklist has priority over everything else. The time range, item limit and
				// filters are not passed for this path.
				if (!string.IsNullOrEmpty(this.Context.Picklist))
				{
					var list = this.Context.Dao.GetSalesforcePickList(Context.CurrentEntity, this.Context.Picklist, this.Context.RequestedColumns);
					this.LoggingContext.Info($"Found {list.Count()} picklist item(s).");
					return list;
				}

				// The full query is used in four cases: a forced refresh, no minimum time, a set
				// item limit (-1 means no limit), or no filters with a minimum time the Dao calls
				// too far in the past. Example: with no filters and a minimum time the Dao does
				// not reject, none of these hold.
				if (Config.CustomConfiguration.ForceRefreshAllItems
					|| !Context.RangeMinSpecified
					|| Context.MaxItemsToRetrieve != -1
					|| (!hasFilters && Context.RangeMinSpecified && Context.Dao.IsUpdateTimeTooFarInPast(Context.RangeMinUTC)))
				{
					if (Config.CustomConfiguration.ForceRefreshAllItems)
					{
						this.LoggingContext.Debug($"Forced to get all objects of the type.");
					}

					if (!Context.RangeMinSpecified)
					{
						this.LoggingContext.Debug($"Getting all objects of the type because min. time range is not specified.");
					}

					if (Context.MaxItemsToRetrieve != -1)
					{
						this.LoggingContext.Debug($"Getting all items, applying max. item count '{this.Context.MaxItemsToRetrieve}'.");
					}

					if (!hasFilters && Context.RangeMinSpecified && Context.Dao.IsUpdateTimeTooFarInPast(Context.RangeMinUTC))
					{
						this.LoggingContext.Debug($"Getting all items because no filter specified and the min. update time '{this.Context.RangeMinUTC}' is too far in the past.");
					}

					// No external ID and no time bounds are passed, so only the item limit and the
					// include/exclude filter narrow the query.
					var query = this.Context.Dao.BuildSalesforceQuery(Context.CurrentEntity, Context.RequestedColumns, null,
						Context.MaxItemsToRetrieve, false, Context.Filter);

					var items = this.Context.Dao.GetObjectsFromSalesforce(Context.CurrentEntity, query, false);
					this.LoggingContext.Info($"Found {items.Count()} item(s).");
					return items;
				}

				this.LoggingContext.Info($"Getting items by time range.");

				// Reached only when a minimum time is set and the limit is -1. With filters, the
				// time bounds and the filter are combined into one query.
				if (hasFilters)
				{
					this.LoggingContext.Info($"Applying item filter.");
					var query = this.Context.Dao.BuildSalesforceQuery(Context.CurrentEntity, Context.RequestedColumns, null,
						Context.MaxItemsToRetrieve, Context.RangeMinSpecified, Context.RangeMinUTC, Context.RangeMaxSpecified, Context.RangeMaxUTC, false, Context.Filter);

					var filteredItems = this.Context.Dao.GetObjectsFromSalesforce(Context.CurrentEntity, query, false);
					this.LoggingContext.Info($"Found {filteredItems.Count()} item(s).");
					return filteredItems;
				}

				// Without filters, the Dao's update-time lookup is used with the stored time
				// window.
				var timeFilteredItems = this.Context.Dao.GetUpdatedObjectsFromSalesforce(Context.CurrentEntity,
					Context.RequestedColumns, Context.MaxItemsToRetrieve, Context.RangeMinSpecified, Context.RangeMinUTC,
					Context.RangeMaxSpecified, Context.RangeMaxUTC);
				this.LoggingContext.Info($"Found {timeFilteredItems.Count()} item(s).");
				return timeFilteredItems;
			}
			catch (Exception e)
			{
				this.LoggingContext.Error(e);
				throw;
			}
		}

		/// <summary>
		/// Disposes the Dao and clears the context. Any later call that validates the context then
		/// throws InvalidOperationException.
		/// </summary>
		public override void CloseConnectionImpl()
		{
			if (this.Context.Dao != null)
				this.Context.Dao.Dispose();
			this.Context.Dao = null;
			this.Context = null;
			this.LoggingContext.Info($"Connection closed.");
		}

		public override void SetColumnsToRetrieve(int[] columnOrdinals)
		{
			// The framework will call this on connections that are used for retrieving data only.
			// We're returning all columns even when not necessary => no implementation.
		}

		public override bool CanGetOneItem()
		{
			return true;
		}

		public override DataItem GetOneItem(int columnOrdinalExtID, string externalID)
		{
			try
			{
				this.LoggingContext.Info($"Getting one item '{externalID}'");
				this.ValidateContext();

				// The external ID is passed as the query key with limit -1. The current filter is
				// still applied, so an item that is filtered out is not returned.
				var query = this.Context.Dao.BuildSalesforceQuery(Context.CurrentEntity, Context.RequestedColumns, externalID, -1, false, Context.Filter);

				var item = this.Context.Dao.GetOneObjectFromSalesforce(Context.CurrentEntity, query, false);

				this.LoggingContext.Info($"One item not found.'");
				return item;
			}
			catch (Exception e)
			{
				this.LoggingContext.Error(e);
				throw;
			}
		}

		/// <summary>
		/// Mirrors the choice made in GetItems, so the framework knows whether items missing from
		/// the result were really removed.
		/// </summary>
		public override bool IsPartialResultSet()
		{
			var hasTimestampRange = this.Context.RangeMinSpecified || this.Context.RangeMaxSpecified;
			var hasPicklist = !string.IsNullOrEmpty(this.Context.Picklist);
			var forceRefreshAllItems = Config.CustomConfiguration.ForceRefreshAllItems;
			var hasFilters = this.Context.Filter?.HasFilters() ?? false;
			var isUpdateTimeTooFarInPast = this.Context.RangeMinSpecified && this.Context.Dao.IsUpdateTimeTooFarInPast(Context.RangeMinUTC);
			// Example: a minimum time is set, there are no filters, and the Dao calls that time
			// too far in the past. Then getAllItems is true, so the timestamp range does not make
			// the result partial. With a limit of -1, the result counts as complete.
			var getAllItems = hasPicklist || (!hasFilters && isUpdateTimeTooFarInPast) || forceRefreshAllItems;
			var isTimestampRangePartialResultSet = hasTimestampRange && !getAllItems;
			// Any limit other than -1 makes the result partial, whatever the other settings are.
			var hasItemLimit = !(this.Context.MaxItemsToRetrieve == -1);
			if (hasItemLimit)
			{
				this.LoggingContext.Debug($"The result set is partial because of max. item limit has been set.");
			}
			if (isTimestampRangePartialResultSet)
			{
				this.LoggingContext.Debug($"The result set is partial because timestamp range limits have been set.");
			}

			if (!hasItemLimit && !isTimestampRangePartialResultSet)
			{
				this.LoggingContext.Debug($"The result set is complete.");
			}

			return hasItemLimit || isTimestampRangePartialResultSet;
		}

		/// <summary>
		/// Only stores the window in the context; GetItems, IsPartialResultSet and GetDeletedItems
		/// read it later. Context must not be null here.
		/// </summary>
		public override void SetTimestampRangeToRetrieve(bool rangeMinSpecified, DateTime rangeMinUTC,
			bool rangeMaxSpecified, DateTime rangeMaxUTC)
		{
			// The "u" format prints the universal sortable form, for example 2020-01-31 12:00:00Z.
			if (rangeMinSpecified)
				this.LoggingContext.Debug($"Setting min. item timestamp: {rangeMinUTC:u}.");
			else
				this.LoggingContext.Debug($"Setting min. item timestamp: not specified.");

			if (rangeMaxSpecified)
				this.LoggingContext.Debug($"Setting max. item timestamp: {rangeMaxUTC:u}.");
			else
				this.LoggingContext.Debug($"Setting max. item timestamp: not specified.");

			this.Context.RangeMinSpecified = rangeMinSpecified;
			this.Context.RangeMinUTC = rangeMinUTC;
			this.Context.RangeMaxSpecified = rangeMaxSpecified;
			this.Context.RangeMaxUTC = rangeMaxUTC;
		}

		public override void SetMaxItemsToRetrieve(int maxItemsToRetrieve)
		{
			this.LoggingContext.Debug($"Setting max. number of items to retrieve: {maxItemsToRetrieve}.");
			this.Context.MaxItemsToRetrieve = maxItemsToRetrieve;
		}

		public override void CompletedDataRetrieval()
		{
			this.LoggingContext.Debug($"Data retrieval complete.");
		}

		/// <summary>
		/// Picklist connections are read-only. Otherwise, updates are allowed only if at least one
		/// mapped column has Update set.
		/// </summary>
		public override bool CanUpdate()
		{
			if (!string.IsNullOrEmpty(Config.CustomConfiguration.Picklist))
				return false;

			// The cast to the non-generic configuration type is used to reach ColumnMapping.
			return ((ExternalObjectTypeConfiguration)this.Config).ColumnMapping.Any(x => x.Update);
		}

		public override bool ValidateUpdateStatement(List<ColumnDefinition> updatedColumns)
		{
			if (!string.IsNullOrEmpty(Config.CustomConfiguration.Picklist))
				return false;

			this.ValidateContext();
			return true;
		}

		public override void UpdateItem(string extid, List<ColumnValue> values, List<ColumnValue> previousValues)
		{
			try
			{
				this.LoggingContext.Info($"Updating item '{extid}'.");

				if (!string.IsNullOrEmpty(this.Config.CustomConfiguration.Picklist))
					throw new InvalidOperationException(Resources.PicklistInsertAndUpdateRestricted);

				this.ValidateContext();

				// The object type is read again from the configuration, so an update does not
				// depend on PrepareForDataRetrieval having run.
				if (string.IsNullOrWhiteSpace(Config.CustomConfiguration.ObjectType))
					ThrowMissingParameterException("Salesforce Object");

				this.Context.CurrentEntity = Config.CustomConfiguration.ObjectType;

				// The previous values and the SkipConflicts setting are passed on, so the Dao can
				// decide how to handle records that changed since they were read.
				this.Context.Dao.UpdateSalesforceObject(this.Context.CurrentEntity, extid, values, previousValues, Config.CustomConfiguration.SkipConflicts);

				this.LoggingContext.Info($"Item '{extid}' updated.");
			}
			catch (Exception e)
			{
				this.LoggingContext.Error(e);
				throw;
			}
		}

		public override bool CanInsert()
		{
			if (!string.IsNullOrEmpty(Config.CustomConfiguration.Picklist))
				return false;

			// As with CanUpdate, at least one mapped column must have Insert set.
			return ((ExternalObjectTypeConfiguration)this.Config).ColumnMapping.Any(x => x.Insert);
		}

		public override bool CanReturnIdOnInsert()
		{
			if (!string.IsNullOrEmpty(Config.CustomConfiguration.Picklist))
				return false;

			return true;
		}

		public override bool ValidateInsertStatement(List<ColumnDefinition> insertedColumns)
		{
			if (!string.IsNullOrEmpty(Config.CustomConfiguration.Picklist))
				return false;

			this.ValidateContext();
			return true;
		}

		public override string InsertItem(List<ColumnValue> values, string title)
		{
			try
			{
				this.LoggingContext.Info($"Inserting new item.");

				if (!string.IsNullOrEmpty(this.Config.CustomConfiguration.Picklist))
					throw new InvalidOperationException(Resources.PicklistInsertAndUpdateRestricted);

				this.ValidateContext();

				if (string.IsNullOrWhiteSpace(Config.CustomConfiguration.ObjectType))
					ThrowMissingParameterException("Salesforce Object");

				this.Context.CurrentEntity = Config.CustomConfiguration.ObjectType;

				// Returns the value the Dao gives for the new record; it is logged and returned to
				// the framework as the item's ID.
				var insertedValue = this.Context.Dao.CreateSalesforceObject(this.Context.CurrentEntity, values);

				this.LoggingContext.Info($"Inserting new item '{insertedValue}' complete.");

				return insertedValue;
			}
			catch (Exception e)
			{
				this.LoggingContext.Error(e);
				throw;
			}
		}

		public override bool CanDelete()
		{
			return Config.CustomConfiguration.AllowDelete;
		}

		/// <summary>
		/// When deletion is disabled, this returns true without checking the context. When deletion
		/// is enabled, it fails if the connection is not ready.
		/// </summary>
		public override bool ValidateDeleteStatement(ColumnDefinition extidColumn)
		{
			if (!Config.CustomConfiguration.AllowDelete)
				return true;

			this.ValidateContext();
			return true;
		}

		public override void DeleteItem(ColumnValue extid)
		{
			try
			{
				this.LoggingContext.Info($"Deleting item '{extid}'.");
				this.ValidateContext();

				if (string.IsNullOrWhiteSpace(Config.CustomConfiguration.ObjectType))
					ThrowMissingParameterException("Salesforce Object");

				this.Context.CurrentEntity = Config.CustomConfiguration.ObjectType;

				// The external ID value is cast to string, so a value of any other type throws
				// InvalidCastException.
				this.Context.Dao.DeleteSalesforceObject(this.Context.CurrentEntity, (string)extid.Value);

				this.LoggingContext.Info($"Item '{extid}' deleted.");
			}
			catch (Exception e)
			{
				this.LoggingContext.Error(e);
				throw;
			}
		}

		public override List<string> GetDeletedItems(out bool moreAvailable)
		{
			try
			{
				this.ValidateContext();
				// moreAvailable is always false; all deleted IDs are returned in one list.
				moreAvailable = false;
				// Picklists have no deleted records, so an empty list is returned.
				if (!string.IsNullOrEmpty(this.Context.Picklist))
				{
					return new List<string>();
				}

				return this.Context.Dao.GetDeletedObjectsFromSalesforce(this.Context.CurrentEntity,
					this.Context.MaxItemsToRetrieve,
					this.Context.RangeMinSpecified, this.Context.RangeMinUTC,
					this.Context.RangeMaxSpecified, this.Context.RangeMaxUTC,
					this.Context.Filter).ToList();
			}
			catch (Exception e)
			{
				this.LoggingContext.Error(e);
				throw;
			}
		}

		#region Internal methods

		/// <summary>
		/// The InvalidOperationException thrown here has no message. It covers a null context (a
		/// placeholder or closed connection) and a Dao that is not ready.
		/// </summary>
		private void ValidateContext()
		{
			if (this.Context == null)
				throw new InvalidOperationException();

			if (!this.Context.Dao.IsReady)
				throw new InvalidOperationException();
		}

		/// <summary>Parses settings string that has the format "type=<type>;key=<key>;select=<col1>,<col2>,<col3>".</summary>
		private static IDictionary<string, string> ParseSettings(string settingsString)
		{
			// Segments without '=' are dropped. Keys are lowercased, and the value keeps
			// everything after '=', including leading spaces. Example: "type=Account;
			// KEY=Id;select=Name,Phone" gives type→"Account", key→"Id", select→"Name,Phone". A
			// repeated key makes ToDictionary throw ArgumentException.
			var pairRegex = new Regex(@"^\s*(?<type>\w*)\s*=(?<value>.*)$");
			var settings = settingsString.Split(';').Select(pair => pairRegex.Match(pair)).Where(m => m.Success)
				.ToDictionary(m => m.Groups["type"].Value.ToLower(), m => m.Groups["value"].Value);
			return settings;
		}

		/// <summary>Parses key values that have the format "key1=val1,key2=val2,key3=val3".</summary>
		private static IDictionary<string, string> ParseKeyValues(string keyvaluesString)
		{
			// Same rules as ParseSettings, but pairs are split on commas. So "a=1,B=2" gives
			// a→"1", b→"2".
			var pairRegex = new Regex(@"^\s*(?<type>\w*)\s*=(?<value>.*)$");
			var keyvalues = keyvaluesString.Split(',').Select(pair => pairRegex.Match(pair)).Where(m => m.Success)
				.ToDictionary(m => m.Groups["type"].Value.ToLower(), m => m.Groups["value"].Value);
			return keyvalues;
		}

		private static void ThrowMissingParameterException(string parameter)
		{
			throw new ArgumentException($"Missing parameter: '{parameter}'");
		}

		private void CheckTypeDefinition(string settingString)
		{
			// The settings parser lowercases keys, so "Type=Lead" also sets CurrentEntity to
			// "Lead".
			var settings = ParseSettings(settingString);
			if (!settings.ContainsKey("type"))
				ThrowMissingParameterException("type");

			this.Context.CurrentEntity = settings["type"];
		}

		/// <summary>
		/// Returns null when the proxy is turned off. Otherwise the proxy is also used for local
		/// addresses, because BypassProxyOnLocal is false.
		/// </summary>
		private WebProxy CreateWebProxy()
		{
			if (!Config.CustomConfiguration.UseProxy)
				return null;

			var proxy = new WebProxy(Config.CustomConfiguration.ProxySettings.Host,
				Config.CustomConfiguration.ProxySettings.Port);
			proxy.BypassProxyOnLocal = false;

			// A domain is included in the credentials only when one is configured.
			if (!string.IsNullOrWhiteSpace(Config.CustomConfiguration.ProxySettings.Domain))
				proxy.Credentials = new NetworkCredential(Config.CustomConfiguration.ProxySettings.UserName,
					Config.CustomConfiguration.ProxySettings.Password,
					Config.CustomConfiguration.ProxySettings.Domain);
			else
				proxy.Credentials = new NetworkCredential(Config.CustomConfiguration.ProxySettings.UserName,
					Config.CustomConfiguration.ProxySettings.Password);
			return proxy;
		}

		/// <summary>
		/// Maps Salesforce field types to framework column types. Date and datetime become
		/// Timestamp. Currency, percent and double become FloatingPointNumber, and boolean becomes
		/// Boolean. Any other type, such as an integer field, falls back to DefaultText.
		/// </summary>
		private ColumnType GetColumnType(string salesforceObject, string fieldName)
		{
			var salesforcetype = this.Context.Dao.GetFieldType(salesforceObject, fieldName);
			ColumnType columnType;
			switch (salesforcetype)
			{
				case SalesforcePartner.fieldType.date:
				case SalesforcePartner.fieldType.datetime:
					columnType = ColumnType.Timestamp;
					break;
				case SalesforcePartner.fieldType.currency:
				case SalesforcePartner.fieldType.percent:
				case SalesforcePartner.fieldType.@double:
					columnType = ColumnType.FloatingPointNumber;
					break;
				case SalesforcePartner.fieldType.boolean:
					columnType = ColumnType.Boolean;
					break;
				default:
					columnType = ColumnType.DefaultText;
					break;
			}

			return columnType;
		}

		#endregion

		/// <summary>
		/// The logging context is disposed only on an explicit Dispose, not from a finalizer. The
		/// base class always gets its own Dispose call.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.LoggingContext.Dispose();
			}

			base.Dispose(disposing);
		}
	}
}
