using System;
using System.Net;
using System.Xml;
using System.Web.Services.Protocols;
using CyviRel.JALMETRA.Salesforce.SalesforcePartner;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SolviVio.Configuration.Logging;
using System.Linq;
using CyviRel.Extensibility.ExternalObjectTypes;
using System.Globalization;

namespace CyviRel.JALMETRA.Salesforce
{
    class SalesforceDao : IDisposable
    {
        SforceService m_binding;
        DescribeSObjectResult m_objtypeDescription;
		public bool IsReady { get; set; }

		// URL of SF API endpoint where the current SF API can be found. URL includes version number
		private const string urlSoapEndpoint = "/services/Soap/u/61.0";

        private string m_username = "";
        private string m_passwordAndToken = "";

        // Date format in NET is always the universal sortable DateTime Pattern, regardless of culture.
        const string m_SFDateFormat = "yyyy-MM-dd";
        const string m_SFDatetimeFormat = "yyyy-MM-ddTHH:mm:ss.FFFZ";

        // To identify web service and track api calls.
        const string m_ApiToken = "<api-client-id>";

        // Regexp for SF objects ids and object types
        const string m_SFIDRegexp = "^[a-zA-Z0-9]{18}$";
        const string m_ObjectTypeRegexp = "^[a-zA-Z0-9_\\.]+$";
        const string m_ColumnNameRegexp = "^[\\w\\.-]+$";

        // Need constants to ensure the time range validity for Salesforce queries.
        const double m_maxDaysForSFGetUpdated = -29.5;
        const double m_maxDaysForSFGetDeleted = -14.5;
        const double m_rangeMaxAddMinutes = 2;

        // Maximum absolute value of a real number accepted for SF.
        const double m_maxAccurateRealNumber = 1e12;
        
        // Maximum length of a textarea-type string in SF.
        const int m_maxTextLength = 3500;

        // Stores the domain specific URL's.
        private string myDomainUrl;
        private string myDomainSandboxUrl;
        private string myCustomTimeZone;
        private int queryBatchSize;

		// Constructor.
		public SalesforceDao(string myDomainUrl, string myDomainSandboxUrl, string myCustomTimeZone, int? queryBatchSize = null) 
		{
            this.myDomainUrl = CompleteMyDomainUrl(myDomainUrl);
            this.myDomainSandboxUrl = CompleteMyDomainUrl(myDomainSandboxUrl);
            this.myCustomTimeZone = myCustomTimeZone;
            this.queryBatchSize = queryBatchSize ?? 1000;
        }


        // Login to Salesforce.
        public void Login(string username, string passwordAndToken, bool isSandbox, WebProxy WebProxy = null)
		{
            m_username = username;
            m_passwordAndToken = passwordAndToken;

			try {
				m_binding = new SforceService(isSandbox);

				if (isSandbox && !string.IsNullOrWhiteSpace(myDomainSandboxUrl)) {
					m_binding.Url = myDomainSandboxUrl;
                }
                else if (!isSandbox && !string.IsNullOrWhiteSpace(myDomainUrl)) {
                    m_binding.Url = myDomainUrl;
				}
				
                if (WebProxy != null) {
                    m_binding.Proxy = WebProxy;
                }

                // Sometimes retrieving the data from Salesforce times out.
                m_binding.Timeout = 60000;

                m_binding.QueryOptionsValue = new QueryOptions();
                m_binding.QueryOptionsValue.batchSize = queryBatchSize;
                m_binding.QueryOptionsValue.batchSizeSpecified = true;

                // Set api token to analyse web service usage.
                CallOptions options = new CallOptions();
                options.client = m_ApiToken;
                m_binding.CallOptionsValue = options;

                // Get and set the correct URL.
                LoginResult lr = m_binding.login(m_username, m_passwordAndToken);
                // After login, later calls must go to the server URL from the login result, not
                // the endpoint used for the login call.
                m_binding.Url = lr.serverUrl;

                // Get and set the session ID.
                m_binding.SessionHeaderValue = new SessionHeader();
                m_binding.SessionHeaderValue.sessionId = lr.sessionId;

                IsReady = true;
            }
            catch (Exception) {
                // A failed login leaves the binding null and IsReady unchanged, and the exception
                // is passed on to the caller.
                m_binding = null;
                throw;
            }
        }


        // Build a Salesforce query string. 
        public string BuildSalesforceQuery(string objectType, List<RequestedColumn> columns, string objectID, int limit, bool rangeMinSpecified, DateTime rangeMinUTC, bool rangeMaxSpecified, DateTime rangeMaxUTC, bool forDeletion, Filter filter)
        {
            // Object and column names are checked against the regex patterns because they are
            // joined into the query text without quoting.
            Check_String(objectType, m_ObjectTypeRegexp);

            // Always append field names with a comma - in the end we remove the last one 
            // and add those others needed for the values we need in search criteria.
            string selectFields = "SELECT ";
            foreach (RequestedColumn column in columns) {
                Check_String(column.Name, m_ColumnNameRegexp);
                selectFields += column.Name + ",";
            }

            // Remove last comma.
                selectFields = selectFields.Remove(selectFields.Length - 1);

            string query = selectFields + " FROM " + objectType;

            AddWhereCondition(objectType, objectID, forDeletion, filter, rangeMinSpecified, rangeMinUTC, rangeMaxSpecified, rangeMaxUTC, ref query);

            // Passing -1 means no LIMIT clause is added.
            if (limit != -1) {
                query += " LIMIT " + limit;
            }

            SolviVio.Configuration.Logging.LogManager.GetLogger<SalesforceDao>().Debug($"Built query: '{query}'");

            return query;
        }


        // Overloaded build query method without range parameters.
        public string BuildSalesforceQuery(string objectType, List<RequestedColumn> columns, string objectID, int limit, bool forDeletion, Filter filter)
        {
            DateTime rangeMinUTC = new DateTime();
            DateTime rangeMaxUTC = new DateTime();
            return BuildSalesforceQuery(objectType, columns, objectID, limit, false, rangeMinUTC, false, rangeMaxUTC, forDeletion, filter);
        }


        // Download objects from Salesforce.

        // Enumerator for objects in Salesforce filtered with the given query.
        public IEnumerable<DataItem> GetObjectsFromSalesforce(string objectType, string query, bool isUpdateConflictCheck = false)
        {
            QueryResult qr = m_binding.query(query);

            // The query runs when this method is first enumerated, not when it is called. Later
            // batches are fetched through queryMore until done is true.
            if (qr != null && qr.size > 0) {
                bool moreBatches = true;

                do {
                    foreach (sObject soObject in qr.records) {
                        var dataItems = ParseSalesforceObject(objectType, soObject, isUpdateConflictCheck);
                        foreach (var dataItem  in dataItems) {
                            yield return dataItem; }
                    }

                    if (!qr.done) {
                        qr = m_binding.queryMore(qr.queryLocator);
                    }
                    else {
                        moreBatches = false;
                    }

                } while (moreBatches);
            }
        }

        // Enumerator for objects that have been updated or created in Salesforce during some time range,
        //  optionally specified using the rangeMin* and rangeMax*.
        // If range is not specified then the maximum allowed history is get getUpdated call.
        // Also returns at least the given columns from Salesforce.
        public IEnumerable<DataItem> GetUpdatedObjectsFromSalesforce(string objectType, List<RequestedColumn> columns, int maxItemsToRetrieve, bool rangeMinSpecified, DateTime rangeMinUTC, bool rangeMaxSpecified, DateTime rangeMaxUTC)
        {
            // Check time boundaries for compliance with some Salesforce limitations.
            if (!rangeMinSpecified) {
                // When no start is given, the lookback is set to 29.5 days before now, to stay
                // inside the history window that getUpdated allows.
                rangeMinUTC = DateTime.UtcNow.AddDays(m_maxDaysForSFGetUpdated);
            }
            if (!rangeMaxSpecified) { 
                // The default end is two minutes past now, so a change stamped just as the call
                // runs is still inside the range.
                rangeMaxUTC = DateTime.UtcNow.AddMinutes(m_rangeMaxAddMinutes);
            }
            // The ID set removes duplicates before retrieval, so each record is fetched once even
            // if several time slices report it.
            HashSet<string> updatedItems = new HashSet<string>();
            GetUpdatedItems(objectType, rangeMinUTC, rangeMaxUTC, updatedItems);            
            var upd = updatedItems.ToList();
            if (upd != null) {
                if (upd.Count == 0) yield break;
            }

            // Column names here go into retrieve, not a query string, and are not checked against
            // the column regex.
            string fields = "";
            foreach (RequestedColumn column in columns) {
                fields += column.Name + ", ";
            }
            // Remove the last comma and space.
            fields = fields.Remove(fields.Length - 2);

            sObject[] result = null;

            // Retrieve the Salesforce objects for selected columns.
			int retrieveRange = 2000;
			int retrieveNext = 0;

            while (upd.Count > retrieveNext)
			{
				int iEnd = Math.Min(retrieveNext + retrieveRange, upd.Count);
				string[] ids = upd.GetRange(retrieveNext, iEnd - retrieveNext).ToArray();
				result = m_binding.retrieve(fields, objectType, ids);

				retrieveNext += retrieveRange;

                // Parse Salesforce response and return values to M-Files in DataItems.
                // One Salesforce object could contain multi-picklist values for which we need to return multiple DataItems in M-Files.
                foreach (sObject soObject in result) { 
                    var dataItems = ParseSalesforceObject(objectType, soObject, false);
                    foreach (var dataItem in dataItems) {
                        yield return dataItem; }
                }

			}
		}

        // Determine the items updated or created in Salesforce within the given time period.
        private void GetUpdatedItems(string objectType, DateTime rangeMin, DateTime rangeMax, HashSet<string> updatedItems)
        {
            try {
                SolviVio.Configuration.Logging.LogManager.GetLogger<SalesforceDao>().Debug($"Getting updated items, objectType: {objectType}, rangeMin: {rangeMin:u}, rangeMax: {rangeMax:u}");

                GetUpdatedResult result = m_binding.getUpdated(objectType, rangeMin, rangeMax);

                if (result.ids != null) {
                    foreach (string id in result.ids) {
                        updatedItems.Add(id);
                    }

                    SolviVio.Configuration.Logging.LogManager.GetLogger<SalesforceDao>().Debug($"Found {result.ids.Length} result(s).");
                    SolviVio.Configuration.Logging.LogManager.GetLogger<SalesforceDao>().Trace($"Result(s): {string.Join(", ", result.ids)}");
                }
                else {
                    SolviVio.Configuration.Logging.LogManager.GetLogger<SalesforceDao>().Debug($"No result.");
                }
            }
            catch (Exception ex) {
                SolviVio.Configuration.Logging.LogManager.GetLogger<SalesforceDao>().Error(ex);

                // Only too many results can be handled here.
                if (!ex.Message.Contains("EXCEEDED_ID_LIMIT"))
                    throw;

                // The query returned too many results. Split the search range to smaller parts and run query for each range.
                TimeSpan ts = rangeMax - rangeMin;
                double range = ts.TotalMinutes / 2;

                // A range under two minutes halves to less than one minute, which is treated as
                // unrecoverable rather than split further.
                if (range < 1) // One minute is minimum time unit - something's not right
                    throw new Exception("EXCEEDED_ID_LIMIT returned even when tried to get updated or created objects within the following short timespan in UTC: " + rangeMin.ToString() + " - " + rangeMax.ToString() + ".");

                DateTime rangeMin1 = rangeMin;
                DateTime rangeMax1 = rangeMin.AddMinutes(Math.Ceiling(range));

                DateTime rangeMin2 = rangeMin.AddMinutes(Math.Floor(range));
                DateTime rangeMax2 = rangeMax;

                // Both halves add into the same HashSet, so an ID found in the overlap or in both
                // halves is kept once.
                GetUpdatedItems(objectType, rangeMin1, rangeMax1, updatedItems);
                GetUpdatedItems(objectType, rangeMin2, rangeMax2, updatedItems);
            }
        }


        // Get the values of the given picklist field.
        public IEnumerable<DataItem> GetSalesforcePickList(string objectType, string picklistName, List<RequestedColumn> columns)
        {
            GetObjectTypeInfo(objectType);

            foreach (Field lField in m_objtypeDescription.fields)
            {
                if (lField.name.ToUpperInvariant() == picklistName.ToUpperInvariant())
                {
                    // Make sure the requested field type is correct.
                    if (lField.type != fieldType.picklist && lField.type != fieldType.multipicklist)
                    {
                        throw new ApplicationException(String.Format(Resources.InvalidMapping, lField.name));
                    }

                    foreach (PicklistEntry lValue in lField.picklistValues)
                    {
                        Dictionary<int, object> mfValueList = new Dictionary<int, object>();
                        // The pick list value fills both column 1 and column 2 of the data item.
                        mfValueList.Add(1, lValue.value);
                        mfValueList.Add(2, lValue.value);

                        yield return new DataItemSimple(mfValueList);
                    }
                    break;
                }
            }
        }

        // Get the deleted objects of the given type that were deleted from Salesforce within the given time range.
        // Objects met by the possible filter exclude condition are returned as well.
        public IEnumerable<string> GetDeletedObjectsFromSalesforce(string objectType, int maxItemsToRetrieve, 
            bool rangeMinSpecified, DateTime rangeMinUTC, bool rangeMaxSpecified, DateTime rangeMaxUTC, Filter filter)
        {
            // Check time boundaries for compliance with some Salesforce limitations.
            if (!rangeMinSpecified) {
                // Deleted-record history uses a shorter default lookback of 14.5 days.
                rangeMinUTC = DateTime.UtcNow.AddDays(m_maxDaysForSFGetDeleted);
            }
            if (!rangeMaxSpecified) {
                rangeMaxUTC = DateTime.UtcNow.AddMinutes(m_rangeMaxAddMinutes);
            }
            // Which items should be excluded and thus reported as deleted.
            if (!string.IsNullOrEmpty(filter.ExcludeFilter)) {
                List<RequestedColumn> columns = new List<RequestedColumn>();
                RequestedColumn idColumn = new RequestedColumn("Id");
                columns.Add(idColumn);
                string query = BuildSalesforceQuery(objectType, columns, null, -1, rangeMinSpecified, rangeMinUTC, rangeMaxSpecified, rangeMaxUTC, true, filter);
                var excludeIDs = GetObjectIDsFromSalesforce(objectType, query);
                foreach (string id in excludeIDs) {
                    yield return id;
                }
            }

            GetDeletedResult result = null;
            try {
                result = m_binding.getDeleted(objectType, rangeMinUTC, rangeMaxUTC);
            }
            catch (System.Web.Services.Protocols.SoapException ex) {
                // The given range is outside the period available for replication.
                if (ex.Code.Name == "INVALID_REPLICATION_DATE") {
                    yield break;
                }
                // Any other SOAP error is passed on to the caller.
                throw;
            }

            // A null deletedRecords array means nothing was deleted, which gives the same empty
            // result as a zero-length array.
            if (result.deletedRecords != null) {
                if (result.deletedRecords.Length == 0) yield break;

                foreach (DeletedRecord dRecord in result.deletedRecords) {
                    yield return dRecord.id;
                }
            }
        }


        // Update object in Salesforce.
        public void UpdateSalesforceObject(string objectType,  string extID, IList<ColumnValue> values, IList<ColumnValue> previousValues, bool bSkipCheckUpdateConflicts)
        {
            Check_String(extID, m_SFIDRegexp);

            ValidateNewProperties(values);

            // Check update conflicts i.e. if some changes were made to Salesforce object after the version has been downloaded to M-Files.
            if (!bSkipCheckUpdateConflicts) {
                CheckUpdateConflicts(objectType, extID, values, previousValues);
            }
            sObject upsertObject = GetSFObjectForUpsert(objectType, values, extID);
            // The conflict check and the update are separate calls, so a change made between them
            // is not detected.
            SaveResult[] saveResults = m_binding.update(new sObject[] { upsertObject });

            CheckSaveResults(saveResults);
        }


        // Create new object in Salesforce.
        public string CreateSalesforceObject(string objectType, IList<ColumnValue> values)
        {
            ValidateNewProperties(values);

            sObject upsertObject = GetSFObjectForUpsert(objectType, values, null);
            SaveResult[] saveResults = m_binding.create(new sObject[] { upsertObject });

            CheckSaveResults(saveResults);

            // CheckSaveResults has already thrown on failure, so the single result here is a
            // success with an id.
            return saveResults[0].id;
        }


        // Gets a particular object (defined in query) from Salesforce.
        public DataItem GetOneObjectFromSalesforce(string objectType, string query, bool isUpdateConflictCheck = false)
        {
            return GetObjectsFromSalesforce(objectType, query, isUpdateConflictCheck).FirstOrDefault();
        }


        // Deletes an object from Salesforce.
        public void DeleteSalesforceObject(string objectType, string extID)
        {
            string[] ids = new string[] { extID };

            DeleteResult[] deleteResults = m_binding.delete(ids);
            foreach (DeleteResult dr in deleteResults)
            {
                if (!dr.success)
                {
                    string errors = "";
                    // Only the first error message is reported. With no errors the exception
                    // message is empty.
                    if (dr.errors.Length > 0)
                    {
                        errors = dr.errors[0].message;
                        // A record that is already deleted counts as success, so deleting twice
                        // does not throw.
                        if (dr.errors[0].statusCode == StatusCode.ENTITY_IS_DELETED)
                            return;
                    }
                    throw new ApplicationException(errors);
                }
            }
        }


        // Check if the given update start time is further in the past than Salesforce allows for getting updated objects.
        public bool IsUpdateTimeTooFarInPast(DateTime updateStartTime)
        {
            // Local time is used here, while the range defaults use UTC.
            DateTime dt1 = DateTime.Now.AddDays(m_maxDaysForSFGetUpdated);

            if (updateStartTime.CompareTo(dt1) < 0)
                return true;

            return false;
        }


        // IDisposable methods.
        // Destructor (implicitly creates a finalize method).
        ~SalesforceDao()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path does nothing; only an explicit Dispose clears the binding and
            // readiness.
            if (disposing)
            {
                IsReady = false;
                m_binding = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        // Private methods.

        // Check the Salesforce save results.
        private void CheckSaveResults(SaveResult[] saveResults)
        {
            foreach (SaveResult sr in saveResults)
            {
                if (!sr.success)
                {
                    if (sr.errors.Length > 0)
                        throw new ApplicationException(sr.errors[0].message);

                    throw new ApplicationException();
                }
            }
        }


        // Get and set description for an object type.
        private void GetObjectTypeInfo(string objectType)
        {
            // The description of one object type is cached. Asking for a different type replaces
            // it, so alternating between types calls describeSObject each time.
            if (m_objtypeDescription == null || objectType.ToUpperInvariant().CompareTo(m_objtypeDescription.name.ToUpperInvariant()) != 0)
            {
                m_objtypeDescription = m_binding.describeSObject(objectType);

                SolviVio.Configuration.Logging.LogManager.GetLogger<SalesforceDao>().Trace($"Object type '{objectType}' is replicateable: {m_objtypeDescription.replicateable}");
            }
        }

        // Find the data type and return according fieldType.
        public fieldType GetFieldType(string objectType, string fieldName)
        {
            GetObjectTypeInfo(objectType);

            foreach (Field lField in m_objtypeDescription.fields)
            {
                if (lField.name.ToUpperInvariant() == fieldName.ToUpperInvariant())
                {
                    return lField.type;
                }
            }

            return fieldType.@string;
        }

        // Parse Salesforce query response. 
        private object ParseFieldValue(string objectType, XmlElement field, bool isUpdateConflictCheck)
        {
            string fieldValue = field.InnerText;

            // Use the text of the last child element if there is one.
            if (field.LastChild != null) {
            	fieldValue = field.LastChild.InnerText;
            }

            // A field not found in the type description falls back to string handling in
            // GetFieldType.
            switch (GetFieldType(objectType, field.LocalName))
            {
                case fieldType.id:
                    return fieldValue;

                case fieldType.@string:
                case fieldType.textarea:
                case fieldType.phone:
                case fieldType.url:
                case fieldType.email:
                    return fieldValue;

                case fieldType.combobox:
                    return fieldValue;

                case fieldType.picklist:
                case fieldType.reference:
                    return fieldValue;

                 case fieldType.multipicklist:
                    return ParseMultiPicklist(fieldValue, isUpdateConflictCheck);

                case fieldType.@int:
                    return ParseSFInt(fieldValue);

                case fieldType.currency:
                case fieldType.@double:
                case fieldType.percent:
                    return ParseSFDouble(fieldValue);

                case fieldType.date:
                    return ParseSFDateTime(fieldValue, true);

                case fieldType.datetime:
                    return ParseSFDateTime(fieldValue, false);

                case fieldType.boolean:
                	return fieldValue;

                default:
                    return fieldValue;
            }
        }

        // Parse Salesforce object to key-value pairs to be easily populated in M-Files table columns.
        private List<DataItemSimple> ParseSalesforceObject(string objectType, sObject result, bool isUpdateConflictCheck)
        {
            Dictionary<int, object> fieldValues = new Dictionary<int, object>();

            // sObject.Any = list of XML elements that embody field data.
            for (int i = 0; i < result.Any.Length; i++)
            {
                XmlElement field = result.Any[i];
                object mfValue = ParseFieldValue(objectType, field, isUpdateConflictCheck);
                fieldValues.Add(i + 1, mfValue);
            }

            return ConstructDataItems(fieldValues);
        }

        // For multi-picklist values if more than one. Return lists of DataItemSimples for each.
        private List<DataItemSimple> ConstructDataItems(Dictionary<int, object> fieldValues)
        {
            List<DataItemSimple> res = new List<DataItemSimple>();

            // Each pass emits one row. A multi-picklist column gives up one value per pass, and
            // scalar columns repeat in every row. Example: "A;B;C" next to Name "X" gives rows
            // (A,X), (B,X), (C,X).
            bool retry = true;

            while (retry)
            {
                // Keeps all DataItemSimples on the same column equal-sized and thus easier to manage.
                Dictionary<int, object> itemDic = new Dictionary<int, object>();

                retry = false;

                // Keys are 1-based and contiguous because ParseSalesforceObject adds them as i + 1
                // in element order.
                for (int j = 0; j < fieldValues.Count; j++)
                {
                    object item = fieldValues[j + 1];

                    if (item is List<object>)
                    {
                        List<object> lst = (List<object>)item;

                        // Add value to this DataItem in all columns.
                        itemDic.Add(j + 1, lst.First());

                        // Remove first (added already to DataItem).
                        lst.RemoveAt(0);

                        // List is not needed anymore.
                        if (lst.Count == 1)
                            fieldValues[j + 1] = lst.First();

                        retry = true;
                    }
                    else
                    {
                        itemDic.Add(j + 1, item);
                    }
                }

                res.Add(new DataItemSimple(itemDic));
            }

            return res;
        }

        // Parse M-Files metadata to SF XML element to be easily included in the Salesforce request XML.
        private XmlElement ParsePropertyForSalesforce(string objectType, ColumnValue value, XmlDocument doc)
        {
            XmlElement lElement = doc.CreateElement(value.Definition.Name);

            switch (GetFieldType(objectType, value.Definition.Name))
            {
                case fieldType.@string:
                case fieldType.textarea:
                case fieldType.phone:
                case fieldType.url:
                case fieldType.email:
                    lElement.InnerText = (string)value.Value;
                    break;

                case fieldType.combobox:
                    lElement.InnerText = (string)value.Value;
                    break;

                case fieldType.picklist:
                case fieldType.reference:
                    lElement.InnerText = (string)value.Value;
                    break;

                case fieldType.multipicklist:
                    lElement.InnerText = (string)value.Value;
                    break;

                case fieldType.currency:
                case fieldType.@int:
                case fieldType.@double:
                case fieldType.percent:
                    lElement.InnerText = ParseNumberForSalesforce(value.Value);
                    break;

                case fieldType.date:
                    lElement.InnerText = ParseDateForSalesforce(value.Value);
                    break;

                case fieldType.datetime:
                    lElement.InnerText = ParseDateTimeForSalesforce(value.Value);
                    break;

                case fieldType.boolean:
                    if (value.Value != null)
                    {
                        var bolean = (bool)value.Value;
                        lElement.InnerText = bolean.ToString();
                    }
                    else
                        lElement.InnerText = null;
                    break;

                default:
                    lElement.InnerText = (string)value.Value;
                    break;
            }

            // An empty result, including a null value or an empty string, is sent through
            // fieldsToNull so the remote field is cleared instead of set to an empty value.
            if (string.IsNullOrEmpty(lElement.InnerText))
            {
                return null;
            }
            else
                return lElement;
        }

        // Convert multipicklist to list of strings if it contains more than one value and no update conflict check is made.
        private object ParseMultiPicklist(string fieldValue, bool isUpdateConflictCheck)
        {
            var lst = fieldValue.Split(';').ToList<object>();
            // During a conflict check the raw semicolon-joined string is kept, so it can be
            // compared as one value instead of being split into several rows.
            if (lst.Count > 1 && !isUpdateConflictCheck)
            {
                return lst;
            }
            else
                return fieldValue;
            
        }

        // Converts numbers like integer and real numbers from various formats to the format Salesforce understands.
        private string ParseNumberForSalesforce(object MFFieldValue)
        {
            if (MFFieldValue == null)
                return "";

            if (MFFieldValue is int value)
            {
                return value.ToString();
            }
            else
            {
                // NumberFormatInfo defaults to invariant settings, which already use "." as the
                // decimal separator, so output does not depend on the thread culture. "F" gives
                // two decimals, for example 3.14159 becomes "3.14". Non-int values must unbox as
                // double or the cast throws.
                NumberFormatInfo format = new NumberFormatInfo();
                format.CurrencyDecimalSeparator = ".";
                return ((double)MFFieldValue).ToString("F", format);
            }
        }

        // Converts M-Files date values to a date format in Salesforce.
        private string ParseDateForSalesforce(object MFFieldValue)
        {
            // Returns "" if MFFieldValue is null.
            if (MFFieldValue == null)
                return "";

            return ((DateTime)MFFieldValue).ToString(m_SFDateFormat, CultureInfo.InvariantCulture);
        }

        // Converts M-Files time format to a date format in Salesforce. Modifies time based on time zone if supplied for usage.
        private string ParseDateTimeForSalesforce(object MFFieldValue)
        {
            if (MFFieldValue == null)
                return "";

            // Use UTC-based time if no custom time zone has been specified for usage.
            if (string.IsNullOrEmpty(myCustomTimeZone)) {
                return ((DateTime)MFFieldValue).ToString(m_SFDatetimeFormat, CultureInfo.InvariantCulture);
            }
            else {
                // The incoming value is assumed as UTC-based so needs to be converted to local time.
                DateTime dt = (DateTime)MFFieldValue;
                try {
                    TimeZoneInfo tzo = TimeZoneInfo.FindSystemTimeZoneById(myCustomTimeZone);
                    dt = TimeZoneInfo.ConvertTimeFromUtc(dt, tzo);
                    return dt.ToString(m_SFDatetimeFormat, CultureInfo.InvariantCulture);
                }
                catch {    // Do not attempt to catch a specific exception here because any one can occur. Expected one is TimeZoneNotFoundException.
                    return dt.ToString(m_SFDatetimeFormat, CultureInfo.InvariantCulture); }
            }
        }

        // Converts integers in SF to M-Files. Returns null for empty values.
        private object ParseSFInt(string fieldValue)
        {
            if (String.IsNullOrEmpty(fieldValue))
                return null;

            return Int32.Parse(fieldValue);
        }

        // Converts real numbers in SF to M-Files. Returns null for empty values.
        private object ParseSFDouble(string fieldValue)
        {
            if (String.IsNullOrEmpty(fieldValue))
                return null;

            NumberFormatInfo format = new NumberFormatInfo();
            format.CurrencyDecimalSeparator = ".";

            return Double.Parse(fieldValue, format);
        }

        // Converts date (time) data back from Salesforce's format to the one M-Files understands. Converts to UTC if custom time zone is used for usage.
        private object ParseSFDateTime(string fieldValue, bool dateOnly)
        {
            string dateFormat = "";
            if (dateOnly)
                dateFormat = m_SFDateFormat;
            else
                dateFormat = m_SFDatetimeFormat;

            if (String.IsNullOrEmpty(fieldValue))
                return null;

            // ParseExact with the "FFF" pattern accepts zero to three fractional digits. Input
            // that does not match the format throws.
            var dtm = DateTime.ParseExact(fieldValue, dateFormat, CultureInfo.InvariantCulture);

            // No custom time zone, return SF UTC-based time.
            if (string.IsNullOrEmpty(myCustomTimeZone)) {
                return dtm;
            }
            else {
                // This DateTime kind must be Unspecified.
                try {
                    TimeZoneInfo tzo = TimeZoneInfo.FindSystemTimeZoneById(myCustomTimeZone);
                    // ConvertTimeToUtc needs a non-UTC kind to apply the source zone, so the
                    // parsed value is marked Unspecified first.
                    dtm = DateTime.SpecifyKind(dtm, DateTimeKind.Unspecified);
                    dtm = TimeZoneInfo.ConvertTimeToUtc(dtm, tzo);
                    return dtm;
                }
                catch {    // Do not attempt to catch a specific exception here because any one can occur. Expected one is TimeZoneNotFoundException.
                    return dtm; }
            }
        }

        // Get values for SF upsert operation after converting the M-Files values to the format SF understands.
        private sObject GetSFObjectForUpsert(string objectType, IList<ColumnValue> values, string extID)
        {
            sObject lsObject = new sObject();
            XmlDocument lDoc = new XmlDocument();

            // One extra slot is kept for the id element on updates. Unused trailing slots stay
            // null, and so does fieldsToNull past nullCounter.
            XmlElement[] lPropertyElements = new XmlElement[values.Count + 1];

            // Keep track of null-values for easy processing
            string[] fieldsToNull = new string[values.Count];
            int valCounter = 0;
            int nullCounter = 0;

            // Parse all properties given in the XML stream.
            foreach (ColumnValue value in values)
            {
                XmlElement lElement = ParsePropertyForSalesforce(objectType, value, lDoc);
                if (lElement != null)
                {
                    lPropertyElements[valCounter] = lElement;
                    valCounter++;
                }
                else
                {
                    // Field is null in Salesforce.
                    fieldsToNull[nullCounter] = value.Definition.Name;
                    nullCounter++;
                }
            }

            if (!string.IsNullOrEmpty(extID))
            {
                XmlElement lIDElement = lDoc.CreateElement("id");
                lIDElement.InnerText = extID;

                lPropertyElements[valCounter] = lIDElement;
            }

            lsObject.Any = lPropertyElements;
            lsObject.type = objectType;

            // Save object type and fields that needs to be set to null in this object structure.
            lsObject.fieldsToNull = fieldsToNull;

            return lsObject;
        }

        // Ensure strings only contain valid characters.
        private void Check_String(string toBeChecked, string regexp)
        {
            if (!Regex.IsMatch(toBeChecked, regexp)) {
                throw new ApplicationException(String.Format(Resources.InvalidString, toBeChecked));
            }
        }

        // Add where condition to a SF query.
        private void AddWhereCondition(string objectType, string objectID, 
            bool forDeletion, Filter filter, bool rangeMinSpecified, DateTime rangeMinUTC, bool rangeMaxSpecified, DateTime rangeMaxUTC, ref string query)
        {
            bool addedWhere = false;

            if (!string.IsNullOrEmpty(objectID)) {
                // The ID is checked against the 18-character pattern before it is put into the
                // quoted condition.
                Check_String(objectID, m_SFIDRegexp);
                query += $" WHERE Id = '{objectID}'";
                addedWhere = true;
            }

            if (filter?.HasFilters() == true) {
                if (addedWhere) {
                    query += " AND ";
                }
                else {
                    query += " WHERE ";
                }
                query += filter.FilterConditionsAsQuery(forDeletion);
                addedWhere = true;
            }

            // Limit the query to the given modification time range.
            if (rangeMinSpecified && string.IsNullOrEmpty(objectID))
            {
                if (addedWhere) {
                    query += " AND ";
                }
                else {
                    query += " WHERE ";
                }
                // The lower bound is inclusive.
                query += "SystemModstamp >= " + rangeMinUTC.ToString("O");
                addedWhere = true;
            }
            if (rangeMaxSpecified && string.IsNullOrEmpty(objectID))
            {
                if (addedWhere) {
                    query += " AND ";
                }
                else {
                    query += " WHERE ";
                }
                query += "SystemModstamp <= " + rangeMaxUTC.ToString("O");
            }
        }

        // Salesforce query for list of IDs.
        private IEnumerable<string> GetObjectIDsFromSalesforce(string objectType, string query)
        {
            QueryResult qr = m_binding.query(query);

            if (qr != null && qr.size > 0) {
                bool moreBatches = true;

                do {
                    // Retrieve IDs from query result and add to object ids.
                    foreach (sObject soObject in qr.records) {
                        yield return soObject.Id;
                    }

                    if (!qr.done) {
                        qr = m_binding.queryMore(qr.queryLocator);
                    }
                    else {
                        moreBatches = false;
                    }
                } while (moreBatches);
            }
        }

        // Check that the Salesforce object has not been meanwhile updated by other users.
        private void CheckUpdateConflicts(string objectType, string extID, IList<ColumnValue> values, IList<ColumnValue> previousValues)
        {
            List<RequestedColumn> columns = new List<RequestedColumn>();
            foreach (ColumnValue cValue in values) {
                columns.Add(new RequestedColumn(cValue.Definition.Name));
            }

            // Passing a null filter means only the Id condition is added, and no time range.
            string query = BuildSalesforceQuery(objectType, columns, extID, -1, false, null);
            DataItem tempCurrentSavedValues = GetOneObjectFromSalesforce(objectType, query, true);

            // Check for null values.
            if (tempCurrentSavedValues == null) {
                throw new Exception(Resources.UpdateConflict);
            }

            if (UpdateConflictChecker.CheckUpdateConflicts(tempCurrentSavedValues, values, previousValues)) {
                throw new Exception(Resources.UpdateConflict);
            }
        }

        // Ensures new values do not exceed SF limits.
        private void ValidateNewProperties(IList<ColumnValue> newValues)
        {
            // Ensure no record exceeds the limits in SF.
            foreach (ColumnValue pdValue in newValues) {
                // Null values skip the limit checks and are later sent as field clears.
                if (pdValue.Value is null) {
                    continue;
                }

                // Numbers whose absolute value is above 1e12 are rejected, for example 2e12 or
                // -2e12.
                if (pdValue.Value is double && Math.Abs((double)pdValue.Value) > m_maxAccurateRealNumber) {
                    throw new ApplicationException(string.Format(Resources.NumberPrecision, pdValue.Definition.Name));
                }
                // Strings are limited to 3500 characters whatever the target field type is.
                if (pdValue.Value is string && ((string)pdValue.Value).Length > m_maxTextLength) {
                    throw new ApplicationException(string.Format(Resources.StringLength, pdValue.Definition.Name));
                }
            }
        }

        // Completes MyDomain URL to a safe address.
        string CompleteMyDomainUrl(string myDomainUrl)
        {
            if (!string.IsNullOrWhiteSpace(myDomainUrl) && !myDomainUrl.ToLower().Contains("/services/soap/")) {

                myDomainUrl = myDomainUrl.TrimEnd('/');

                myDomainUrl += urlSoapEndpoint;
            }

            return myDomainUrl;
        }
    }
}
