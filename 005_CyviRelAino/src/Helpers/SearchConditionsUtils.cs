/*
 * Translates M-Files search conditions into an OData filter string for an Azure AI Search index.
 * TryGetAzureAiFilterString first screens the whole list with CheckSupported. GetODataFilter then
 * sends each condition, by expression type, to a builder for property values, typed value-list
 * values, object ID segments or the deleted status, and joins the non-empty pieces with the AND
 * operator from ODataFiltersUtils. Builders check that the index field they target is in the
 * supplied field list, and they throw when it is missing or when a type or operator has no
 * mapping. TryGetAzureAiFilterString catches those exceptions, logs them, and returns false with
 * an empty filter.
 */
using Azure.Search.Documents;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CyviRel.Aino.Helpers
{
    /// <summary>
    /// Stateless helper. The only shared data are the two read-only sets below, which
    /// CheckSupported consults for non-lookup property conditions.
    /// </summary>
    public static class SearchConditionsUtils
    {
        /// <summary>
        /// Operators accepted for non-lookup property conditions. It is declared as IEnumerable but
        /// holds a HashSet, so LINQ Contains defers to the set's own lookup.
        /// </summary>
        private static readonly IEnumerable<MFilesAPI.MFConditionType> supportedOperators = new HashSet<MFConditionType>
        {
            MFConditionType.MFConditionTypeEqual,
            MFConditionType.MFConditionTypeNotEqual,
            MFConditionType.MFConditionTypeGreaterThan,
            MFConditionType.MFConditionTypeLessThan,
            MFConditionType.MFConditionTypeGreaterThanOrEqual,
            MFConditionType.MFConditionTypeLessThanOrEqual,
            MFConditionType.MFConditionTypeContains,
            MFConditionType.MFConditionTypeNotContains,
            MFConditionType.MFConditionTypeStartsWith,
            MFConditionType.MFConditionTypeDoesNotStartWith
        };

        /// <summary>
        /// Value data types accepted for property conditions. Lookup and multi-select lookup are
        /// listed here, but CheckSupported tests them before this set and allows them only Equal or
        /// NotEqual.
        /// </summary>
        private static readonly IEnumerable<MFilesAPI.MFDataType> supportedMFDatatypes = new HashSet<MFDataType>
        {
            MFDataType.MFDatatypeBoolean,
            MFDataType.MFDatatypeInteger,
            MFDataType.MFDatatypeInteger64,
            MFDataType.MFDatatypeFloating,
            MFDataType.MFDatatypeText,
            MFDataType.MFDatatypeMultiLineText,
            MFDataType.MFDatatypeLookup,
            MFDataType.MFDatatypeMultiSelectLookup,
            MFDataType.MFDatatypeTimestamp
        };

        /// <summary>
        /// Returns true with the joined filter in oDataFilter, or false with an empty string when a
        /// condition is unsupported or building throws. The vault is passed through only so typed
        /// value-list conditions can resolve display text to item IDs.
        /// </summary>
        public static bool TryGetAzureAiFilterString(SearchConditions mfConditions, IEnumerable<string> fieldList, IVault vault, out string oDataFilter)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var result = false;
            // An out parameter must be assigned before the early return below, so the caller gets
            // an empty string together with false.
            oDataFilter = "";

            // Rejection here happens before the try block and before any timing is logged, so an
            // unsupported list returns silently.
            if (!SearchConditionsUtils.CheckSupported(mfConditions))
                return result;

            try
            {
                // Cast is lazy, so the COM collection is enumerated inside GetODataFilter and any
                // failure during enumeration is also caught below.
                var conditions = mfConditions.Cast<SearchCondition>();
                oDataFilter = GetODataFilter(conditions, fieldList, vault);
                result = true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack. The failure path logs its
                // runtime here and then falls through to the runtime log after the catch.
                SolviVio.Configuration.Logging.LogManager.GetLogger(typeof(VaultOperations)).Error($"TryGetAzureAiFilterString failed: {ex.Message}");
                sw.Stop();
                SolviVio.Configuration.Logging.LogManager.GetLogger(typeof(VaultOperations)).Info($"TryGetAzureAiFilterString errored out, runtime (ms): {sw.ElapsedMilliseconds}");
                // GetODataFilter never returns a partial result when it throws, but resetting here
                // keeps the empty-string-on-false contract explicit.
                oDataFilter = "";
                result = false;
            }

            sw.Stop();

            SolviVio.Configuration.Logging.LogManager.GetLogger(typeof(VaultOperations)).Info($"TryGetAzureAiFilterString runtime (ms): {sw.ElapsedMilliseconds}");

            return result;
        }

        /// <summary>
        /// Returns false at the first unsupported condition. A status condition is accepted only
        /// for the deleted status, and the conditions after it are still checked.
        /// </summary>
        public static bool CheckSupported(SearchConditions conditions) 
        {
            // An empty collection passes the loop and yields true, which GetODataFilter turns into
            // an empty filter.
            foreach (SearchCondition condition in conditions)
            {
                // An unresolvable expression can have no field mapping, so the whole list is
                // refused.
                if (condition.Expression.Type == MFExpressionType.MFExpressionTypeIndeterminate)
                    return false;

                // Don't support other rare types.
                if (condition.Expression.Type != MFExpressionType.MFExpressionTypeProperty &&
                    condition.Expression.Type != MFExpressionType.MFExpressionTypeTypedValue &&
                    condition.Expression.Type != MFExpressionType.MFExpressionTypeStatus)
                    return false;

                // Property conditions are judged by the data type of the compared value and by the
                // operator. The continue statements below skip the status check, which cannot
                // apply to them.
                if (condition.Expression.Type == MFExpressionType.MFExpressionTypeProperty)
                {
                    // A lookup compared with any other operator, such as Contains, rejects the
                    // whole list instead of being dropped.
                    if (condition.TypedValue.DataType == MFDataType.MFDatatypeLookup || condition.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
                    {
                        // Support only equal, not equal operators for lookups.
                        if (condition.ConditionType == MFConditionType.MFConditionTypeEqual ||
                            condition.ConditionType == MFConditionType.MFConditionTypeNotEqual)
                        {
                            continue;
                        }

                        return false;
                    }
                    else if (supportedMFDatatypes.Contains(condition.TypedValue.DataType) &&
                        supportedOperators.Contains(condition.ConditionType))                  
                    {
                        continue;
                    }
                    else
                    {
                        // Any data type or operator outside the two sets, such as an uninitialized
                        // value type, ends the check with false.
                        return false;
                    }
                }

                // Only allow deleted items whether is NOT EQUAl to NULL or EQUAL to NULL are false.
                if (condition.Expression.Type == MFExpressionType.MFExpressionTypeStatus &&
                    condition.Expression.DataStatusValueType != MFStatusType.MFStatusTypeDeleted)
                    return false;
            }
                           
            // Typed value conditions reach this point with no check on their data type or
            // operator. Object ID segment conditions never get here, because the type filter above
            // rejects them.
            return true;
        }

        /// <summary>
        /// Builds the index path for a data type. Text with defaults gives "metadata/t/",
        /// typePathOnly gives "t/", and both flags give "t". Any other type throws
        /// NotImplementedException, which TryGetAzureAiFilterString reports as false.
        /// </summary>
        internal static string GetIndexModelMetadataDataTypePath(MFDataType dataType, bool typePathOnly = false, bool excludeSeparator = false)
        {
            var path = string.Empty;

            if(!typePathOnly)
                path = "metadata/";

            var seperator = "/";

            if (excludeSeparator)
                seperator = string.Empty;

            // Related types share one code: text and multi-line text map to "t", 32- and 64-bit
            // integers map to "i", and single and multi-select lookups map to "l".
            switch (dataType)
            {
                case MFDataType.MFDatatypeTimestamp:
                    path = path + "ts" + seperator;
                    break;
                case MFDataType.MFDatatypeText:
                case MFDataType.MFDatatypeMultiLineText:
                    path = path + "t" + seperator;
                    break;
                case MFDataType.MFDatatypeInteger:
                case MFDataType.MFDatatypeInteger64:
                    path = path + "i" + seperator;
                    break;
                case MFDataType.MFDatatypeFloating:
                    path = path + "f" + seperator;
                    break;
                case MFDataType.MFDatatypeBoolean:
                    path = path + "b" + seperator;
                    break;
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    path = path + "l" + seperator;
                    break;
                default:
                    throw new NotImplementedException($"Data Type not supported.");
            }

            return path;
        }

        /// <summary>
        /// Builds one piece per condition in input order and joins them with AND. For example, a
        /// text condition and a deleted-status condition give "&lt;text filter&gt;
        /// &lt;AndOperator&gt; metadata/ts/p27 &lt;op&gt; null".
        /// </summary>
        internal static string GetODataFilter(IEnumerable<SearchCondition> conditions, IEnumerable<string> fieldList, IVault vault)
        {
            var filters = new List<string>();

            foreach (var condition in conditions)
            {
                var oDataFilter = "";

                if (condition.Expression.Type == MFExpressionType.MFExpressionTypeProperty)
                {
                    oDataFilter = GetODataFilterExpressionTypePropertyValue(condition, fieldList);
                }
                else if (condition.Expression.Type == MFExpressionType.MFExpressionTypeTypedValue)
                {
                    oDataFilter = GetODataFilterExpressionTypedValue(condition, fieldList, vault);
                }
                else if (condition.Expression.Type == MFExpressionType.MFExpressionTypeObjectIDSegment)
                {
                    oDataFilter = GetODataFilterExpressionTypeObjIdSegment(condition);
                }
                else if (condition.Expression.Type == MFExpressionType.MFExpressionTypeStatus)
                {
                    oDataFilter = GetODataFilterExpressionTypeStatusValue(condition, fieldList);
                }

                // Builders return empty for conditions they choose to ignore, such as a null typed
                // value or a non-boolean status value. Skipping those keeps the join free of
                // dangling operators.
                if(!string.IsNullOrWhiteSpace(oDataFilter))
                    filters.Add(oDataFilter);
            }

            return string.Join($" {ODataFiltersUtils.AndOperator} ", filters);
        }

        /// <summary>
        /// Only the deleted status maps to a filter. It is expressed as a null test on the field
        /// "metadata/ts/p27", which must appear in fieldList or an ArgumentException is thrown.
        /// </summary>
        private static string GetODataFilterExpressionTypeStatusValue(SearchCondition condition, IEnumerable<string> fieldList)
        {
            if (condition.Expression.DataStatusValueType != MFStatusType.MFStatusTypeDeleted)
            {
                throw new NotImplementedException($"Status type {condition.Expression.DataStatusValueType} not supported.");
            }

            var deletedStateFieldName = "metadata/ts/p27";

            if (!fieldList.Contains(deletedStateFieldName))
            {
                throw new ArgumentException($"Field {deletedStateFieldName} not available on the index.");
            }

            // Any value that is not a boolean becomes null here, and the condition is then dropped
            // by returning an empty string.
            var deletedState = condition.TypedValue.Value as bool?;

            if (deletedState != null)
            {
                // True produces "metadata/ts/p27 <NeOperator> null", matching documents where the
                // field holds a value. False produces the EqOperator form, matching documents
                // where it is empty.
                var deletedStateOperator = deletedState.Value? ODataFiltersUtils.NeOperator : ODataFiltersUtils.EqOperator;
                return $"{deletedStateFieldName} {deletedStateOperator} null";
            }

            return "";
        }

        /// <summary>
        /// Expands a segment into consecutive object IDs starting at the condition's value. A start
        /// of 100 with segment size 3 gives "100,101,102". Size 0 gives an empty list, and a
        /// non-numeric value throws FormatException from Int32.Parse.
        /// </summary>
        private static string GetODataFilterExpressionTypeObjIdSegment(SearchCondition condition)
        {
            var objectId = Int32.Parse(condition.TypedValue.GetValueAsUnlocalizedText());

            var segmentSize = condition.Expression.DataObjectIDSegmentSegmentSize;

            var maxObjectId = objectId + segmentSize;

            var objectIds = new List<int>();

            for (int currentObjectId = objectId; currentObjectId < maxObjectId; currentObjectId++)
            {
                objectIds.Add(currentObjectId);
            }

            var idLiterals = string.Join(",", objectIds.Select(x => $@"{x.ToString("0")}"));

            // Passing the joined IDs as an interpolation argument lets SearchFilter.Create render
            // them as one quoted, escaped OData string literal.
            var filterValues = SearchFilter.Create($@"{idLiterals}");

            // The comma delimiter matches the separator used in idLiterals, so each ID is tested
            // against object_id separately.
            return $"{ODataFiltersUtils.SearchInOperator}(object_id, {filterValues}, ',')";
        }

        /// <summary>
        /// Builds a filter for one property condition. Date-part functions take priority, then
        /// single and multi-select lookups. Every other type becomes
        /// "metadata/&lt;code&gt;/p&lt;def&gt;" compared with the operator.
        /// </summary>
        internal static string GetODataFilterExpressionTypePropertyValue(SearchCondition condition, IEnumerable<string> fieldList)
        {
            bool hasPropertyValueDataFunction = false;

            // Reading the data function can raise a COMException for expressions that lack one.
            // That case is treated the same as having no function.
            try
            {
                if(condition.Expression.DataPropertyValueDataFunction != MFDataFunction.MFDataFunctionNoFunction)
                { 
                    hasPropertyValueDataFunction = true;
                }
            }
            catch (COMException)
            {
            }

            if(hasPropertyValueDataFunction)
            {
                return GetODataFilterPropertyValueFunction(condition, fieldList);
            }

            if(condition.TypedValue.DataType == MFDataType.MFDatatypeLookup)
            {
                return GetODataFilterLookup(condition);
            }

            if (condition.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
            {
                return GetODataFilterMultiSelectLookup(condition);
            }

            // Throws for data types with no index code, so the field check below only ever sees
            // known paths.
            var pathToDataType = GetIndexModelMetadataDataTypePath(condition.TypedValue.DataType);

            var propertyValue = condition.TypedValue.Value;

            if (condition.TypedValue.DataType == MFDataType.MFDatatypeTimestamp)
            {
                // The timestamp is reparsed from unlocalized text and converted to UTC. The "o"
                // round-trip format gives an ISO 8601 string with a Z suffix, which is later
                // inserted unquoted as a date literal.
                var timestamp = DateTime.Parse(condition.TypedValue.GetValueAsUnlocalizedText());

                // Convert to Zulu time.
                timestamp = timestamp.ToUniversalTime();

                propertyValue = timestamp.ToString("o");
            }

            string oDataOperator = "";

            // A DBNull value becomes null. For non-timestamp types, SearchFilter.Create then
            // renders it as the OData null literal, so "not equal to empty" becomes "<field>
            // <NeOperator> null".
            if(condition.TypedValue.Value is DBNull)
            {
                propertyValue = null;
            }

            // A property definition 1020 with a text value gives the field "metadata/t/p1020",
            // which must be listed in fieldList or an ArgumentException is thrown.
            var pId = "p" + condition.Expression.DataPropertyValuePropertyDef.ToString();

            var index = pathToDataType + pId;

            if (!fieldList.Contains(index))
            {
                throw new ArgumentException($"Field {index} not available on the index.");
            }

            // Comparison operators are appended as "index op value" after the switch. The
            // function-style cases build the whole expression themselves and clear this flag.
            bool isBinaryOperator = true;

            var oDataFilter = "";

            switch (condition.ConditionType)
            {
                case MFConditionType.MFConditionTypeEqual:
                    oDataOperator = ODataFiltersUtils.EqOperator;
                    isBinaryOperator = true;
                    break;
                case MFConditionType.MFConditionTypeNotEqual:
                    oDataOperator = ODataFiltersUtils.NeOperator;
                    isBinaryOperator = true;
                    break;
                case MFConditionType.MFConditionTypeLessThan:
                    oDataOperator = ODataFiltersUtils.LtOperator;
                    isBinaryOperator = true;
                    break;
                case MFConditionType.MFConditionTypeGreaterThan:
                    oDataOperator = ODataFiltersUtils.GtOperator;
                    isBinaryOperator = true;
                    break;
                case MFConditionType.MFConditionTypeLessThanOrEqual:
                    oDataOperator = ODataFiltersUtils.LeOperator;
                    isBinaryOperator = true;
                    break;
                case MFConditionType.MFConditionTypeGreaterThanOrEqual:
                    oDataOperator = ODataFiltersUtils.GeOperator;
                    isBinaryOperator = true;
                    break;
                case MFConditionType.MFConditionTypeContains:
                    {
                        // The value goes through SearchFilter.Create, so string values are quoted
                        // and their inner quotes are escaped.
                        oDataFilter = $"{ODataFiltersUtils.ContainsOperator}({index}, {SearchFilter.Create($@"{propertyValue}")})";
                        isBinaryOperator = false;
                    }
                    break;
                case MFConditionType.MFConditionTypeNotContains:
                    {
                        // The negated forms wrap the positive function in NotOperator rather than
                        // using a separate OData function.
                        oDataFilter = $"{ODataFiltersUtils.NotOperator}({ODataFiltersUtils.ContainsOperator}({index}, {SearchFilter.Create($@"{propertyValue}")}))";
                        isBinaryOperator = false;
                    }
                    break;
                case MFConditionType.MFConditionTypeStartsWith:
                    {
                        oDataFilter = $"{ODataFiltersUtils.StartswithOperator}({index}, {SearchFilter.Create($@"{propertyValue}")})";
                        isBinaryOperator = false;
                    }
                    break;
                case MFConditionType.MFConditionTypeDoesNotStartWith:
                    {
                        oDataFilter = $"{ODataFiltersUtils.NotOperator}({ODataFiltersUtils.StartswithOperator}({index}, {SearchFilter.Create($@"{propertyValue}")}))";
                        isBinaryOperator = false;
                    }
                    break;
                // This is reached only when the function is called directly. CheckSupported admits
                // only the ten operators handled above.
                default:
                    throw new NotImplementedException($"Condition Type not supported.");
            }

            if (isBinaryOperator)
            {
                if (condition.TypedValue.DataType == MFDataType.MFDatatypeTimestamp)
                {
                    // The timestamp is already an ISO string and must stay unquoted to compare as
                    // a date, which gives "metadata/ts/p1020 <GeOperator> <UTC ISO value>".
                    oDataFilter += $"{index} {oDataOperator} {propertyValue}";
                }
                else
                {
                    // SearchFilter.Create formats by runtime type, so integers and booleans appear
                    // bare while strings are quoted. For example, an integer 5 gives
                    // "metadata/i/p1020 <EqOperator> 5".
                    oDataFilter = oDataFilter + $"{index} {oDataOperator} {SearchFilter.Create($@"{propertyValue}")}";
                }
            }

            return oDataFilter;
        }

        /// <summary>
        /// Date-part conditions, as used by grouping folders, are matched against precomputed
        /// tokens in the "metadata/dt" collection. The token forms are
        /// "p&lt;def&gt;-y-&lt;year&gt;", "p&lt;def&gt;-m-&lt;month&gt;" and
        /// "p&lt;def&gt;-d-&lt;day&gt;".
        /// </summary>
        private static string GetODataFilterPropertyValueFunction(SearchCondition condition, IEnumerable<string> fieldList)
        {
            var dataFunction = condition.Expression.DataPropertyValueDataFunction;
            var propertyDef = condition.Expression.DataPropertyValuePropertyDef;
            var fieldPath = "metadata/dt";

            if (!fieldList.Contains(fieldPath ?? ""))
            {
                throw new ArgumentException($"Field {fieldPath} not available on the index.");
            }

            string oDataFilter;

            string yearFilter;
            string monthFilter;
            string dayFilter;

            switch (dataFunction)
            {
                case MFDataFunction.MFDataFunctionNoFunction:
                    // Not reachable from GetODataFilterExpressionTypePropertyValue, which calls
                    // this only when a function is set.
                    throw new ArgumentException("Unsupported folder type.");
                case MFDataFunction.MFDataFunctionYear:
                    // The year text is inserted as it comes, without parsing.
                    oDataFilter = $"{fieldPath}/{ODataFiltersUtils.AnyOperator}(p: {ODataFiltersUtils.SearchInOperator}(p, 'p{propertyDef}-y-{condition.TypedValue.GetValueAsUnlocalizedText()}', ','))";
                    break;
                case MFDataFunction.MFDataFunctionMonth:
                    {
                        // Parsing to an integer drops leading zeros, so "05" becomes the token
                        // "p<def>-m-5" and matches how the month tokens are written.
                        var monthInt = Int32.Parse(condition.TypedValue.GetValueAsUnlocalizedText());
                        oDataFilter = $"{fieldPath}/{ODataFiltersUtils.AnyOperator}(p: {ODataFiltersUtils.SearchInOperator}(p, 'p{propertyDef}-m-{monthInt}', ','))";
                    }
                    break;
                case MFDataFunction.MFDataFunctionYearAndMonth:
                    {
                        var yearAndMonthValue = condition.TypedValue.GetValueAsUnlocalizedText();
                        // The value is split on '-': the first part is the year and the second the
                        // month, each parsed to an integer, so "05" again becomes 5. A value
                        // without '-' throws IndexOutOfRangeException.
                        var year = Int32.Parse(yearAndMonthValue.Split(new char[] { '-' })[0]);
                        var month = Int32.Parse(yearAndMonthValue.Split(new char[] { '-' })[1]);
                        
                        yearFilter = $"{fieldPath}/{ODataFiltersUtils.AnyOperator}(p: {ODataFiltersUtils.SearchInOperator}(p, 'p{propertyDef}-y-{year}', ','))";
                        monthFilter = $"{fieldPath}/{ODataFiltersUtils.AnyOperator}(p: {ODataFiltersUtils.SearchInOperator}(p, 'p{propertyDef}-m-{month}', ','))";

                        // Both tokens must be present. The parentheses keep this pair intact when
                        // GetODataFilter joins it with other conditions.
                        oDataFilter = $"({yearFilter} {ODataFiltersUtils.AndOperator} {monthFilter})";
                    }
                    break;
                case MFDataFunction.MFDataFunctionYearMonthDay:
                    {
                        // The full date is parsed with DateTime.Parse, and its Year, Month and Day
                        // are emitted as three tokens that must all match.
                        var yearAndMonthDayValue = DateTime.Parse(condition.TypedValue.GetValueAsUnlocalizedText());

                        yearFilter = $"{fieldPath}/{ODataFiltersUtils.AnyOperator}(p: {ODataFiltersUtils.SearchInOperator}(p, 'p{propertyDef}-y-{yearAndMonthDayValue.Year}', ','))";
                        monthFilter = $"{fieldPath}/{ODataFiltersUtils.AnyOperator}(p: {ODataFiltersUtils.SearchInOperator}(p, 'p{propertyDef}-m-{yearAndMonthDayValue.Month}', ','))";
                        dayFilter = $"{fieldPath}/{ODataFiltersUtils.AnyOperator}(p: {ODataFiltersUtils.SearchInOperator}(p, 'p{propertyDef}-d-{yearAndMonthDayValue.Day}', ','))";

                        oDataFilter = $"({yearFilter} {ODataFiltersUtils.AndOperator} {monthFilter} {ODataFiltersUtils.AndOperator} {dayFilter})";
                    }
                    break;
                // Aggregate and expand/collapse functions have no date-part token, so they fail
                // here and make TryGetAzureAiFilterString return false.
                case MFDataFunction.MFDataFunctionGroupABCSum:
                    throw new NotImplementedException("Not an expected folder function.");
                case MFDataFunction.MFDataFunctionGroupABCAverage:
                    throw new NotImplementedException("Not an expected folder function.");
                case MFDataFunction.MFDataFunctionGroupABCVariance:
                    throw new NotImplementedException("Not an expected folder function.");
                case MFDataFunction.MFDataFunctionGroupABCStandardDeviation:
                    throw new NotImplementedException("Not an expected folder function.");
                case MFDataFunction.MFDataFunctionExpandCollapse:
                    throw new NotImplementedException("Not an expected folder function.");
                default:
                    throw new ArgumentException("Unsupported folder type.");
            }

            return oDataFilter;
        }

        /// <summary>
        /// Matches a value-list condition against "vl&lt;list&gt;-&lt;item&gt;" tokens in the
        /// "metadata/vl" collection. An uninitialized value, a list ID of 0 or less, or a null
        /// value yields an empty string, so the condition is dropped instead of failing.
        /// </summary>
        internal static string GetODataFilterExpressionTypedValue(SearchCondition condition, IEnumerable<string> fieldList, IVault vault)
        {
            var valueListId = condition.Expression.DataTypedValueValueList;

            if (condition.TypedValue.DataType == MFDataType.MFDatatypeUninitialized)
            {
                return "";
            }

            if (valueListId <= 0)
            {
                return "";
            }

            if (condition.TypedValue.IsNULL())
            {
                return "";
            }

            string valueListItemStringId = "";

            if (condition.TypedValue.DataType == MFDataType.MFDatatypeLookup)
            {
                // A single lookup contributes its numeric item ID. For list 12 and item 5 this
                // yields the token 'vl12-5'.
                valueListItemStringId = $"{condition.TypedValue.GetValueAsLookup().Item}";
            }
            else if (condition.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
            {
                var lookups = condition.TypedValue.GetValueAsLookups().Cast<Lookup>();
                // Multi-select item IDs become separate "vl<id>-<item>" tokens joined with ",".
                valueListItemStringId = string.Join($",vl{valueListId}-", lookups.Select(x => x.Item));
            }
            else
            {
                // Other value types are resolved from their localized display text. A result of -1
                // means the text was not found, and the condition is dropped.
                int valueListItemId = ResolveValueListItemId(vault, valueListId, condition.TypedValue.GetValueAsLocalizedText());
                if (valueListItemId < 0)
                {
                    return "";
                }

                valueListItemStringId = valueListItemId.ToString();
            }

            // The field check comes after resolution, so dropped conditions never require
            // "metadata/vl" to exist in the index.
            if (!fieldList.Contains("metadata/vl"))
            {
                throw new ArgumentException($"Field metadata/vl not available on the index.");
            }

            // Joining a one-element array with the OR operator returns that element alone. The
            // result is "metadata/vl/<AnyOperator>(p: <SearchInOperator>(p, 'vl12-5', ','))".
            return string.Join(
                $" {ODataFiltersUtils.OrOperator} ",
                new string[] { $@"metadata/vl/{ODataFiltersUtils.AnyOperator}(p: {ODataFiltersUtils.SearchInOperator}(p, {string.Join(",", new string[] { $@"'vl{valueListId}-{valueListItemStringId}'" })}, ','))" });
        }

        /// <summary>
        /// Finds a value list item ID from display text, first by display ID and then by an exact
        /// name match. It returns -1 when the vault is null, the text is empty, or neither lookup
        /// yields exactly one item.
        /// </summary>
        private static int ResolveValueListItemId(IVault vault, int valueListId, string displayValue)
        {
            if (vault == null || string.IsNullOrEmpty(displayValue))
            {
                return -1;
            }

            try
            {
                // Any exception from the display-ID lookup is swallowed, so a missing item falls
                // through to the name search.
                ValueListItem directMatch = vault.ValueListItemOperations.GetValueListItemByDisplayID(valueListId, displayValue);
                if (directMatch != null && directMatch.ID >= 0)
                {
                    return directMatch.ID;
                }
            }
            catch
            {
            }

            try
            {
                var nameCondition = new MFilesAPI.SearchCondition
                {
                    ConditionType = MFConditionType.MFConditionTypeEqual
                };

                // Targets the item's name property, with no parent-child expansion.
                nameCondition.Expression.SetValueListItemExpression(
                    MFValueListItemPropertyDef.MFValueListItemPropertyDefName,
                    MFParentChildBehavior.MFParentChildBehaviorNone,
                    null);
                nameCondition.TypedValue.SetValue(MFDataType.MFDatatypeText, displayValue);

                var notDeletedCondition = new MFilesAPI.SearchCondition
                {
                    ConditionType = MFConditionType.MFConditionTypeEqual
                };

                notDeletedCondition.Expression.SetValueListItemExpression(
                    MFValueListItemPropertyDef.MFValueListItemPropertyDefDeleted,
                    MFParentChildBehavior.MFParentChildBehaviorNone,
                    null);
                // Restricting to items that are not deleted keeps a deleted item with the same
                // name from making the match ambiguous.
                notDeletedCondition.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);

                var searchConditions = new MFilesAPI.SearchConditions();
                // An index of -1 appends, so both conditions apply together.
                searchConditions.Add(-1, nameCondition);
                searchConditions.Add(-1, notDeletedCondition);

                var searchResults = vault.ValueListItemOperations.SearchForValueListItems(
                    valueListId,
                    searchConditions,
                    false,
                    MFExternalDBRefreshType.MFExternalDBRefreshTypeNone);

                // Only a unique match is accepted. Zero matches or several same-named items give
                // -1.
                if (searchResults.Count == 1)
                {
                    // M-Files COM collections are 1-based, so index 1 is the single result.
                    return searchResults[1].ID;
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// A single lookup is matched as the token 'p&lt;def&gt;-&lt;id&gt;' in "metadata/l", where the id
        /// is the external object ID when present, else the item ID. NotEqual wraps it in not(...).
        /// </summary>
        internal static string GetODataFilterLookup(SearchCondition condition)
        {
            string oDataFilter;

            var dataValuePropertyDef = condition.Expression.DataPropertyValuePropertyDef;
            // External-repository lookups use their external object ID, so the token matches what
            // the index stores for such objects.
            var lookup = GetStringIdForLookup(condition.TypedValue.GetValueAsLookup());

            var index = "metadata/l";

            if (condition.ConditionType == MFConditionType.MFConditionTypeEqual ||
                condition.ConditionType == MFConditionType.MFConditionTypeNotEqual)
            {
                // For property 1020 and item 42, the token is 'p1020-42'. The ID is placed
                // directly inside the quoted literal without escaping through SearchFilter.Create.
                var startExpression = $"{index}/{ODataFiltersUtils.AnyOperator}(p: {ODataFiltersUtils.SearchInOperator}(p, 'p{dataValuePropertyDef}-{lookup}', ',' ))";

                if (condition.ConditionType == MFConditionType.MFConditionTypeNotEqual)
                {
                    oDataFilter = $"{ODataFiltersUtils.NotOperator}({startExpression})"; ;
                }
                else
                {
                    oDataFilter = startExpression;
                }
            }
            else
            {
                // CheckSupported refuses lookups with other operators, so this is reached only by
                // direct callers.
                throw new NotImplementedException($"Condition Type not supported.");
            }

            return oDataFilter;
        }

        /// <summary>
        /// Builds one "p&lt;def&gt;-&lt;id&gt;" token per selected lookup and tests them all in a
        /// single search-in over "metadata/l". Equal therefore matches a document holding at least
        /// one of the listed values, and NotEqual matches documents holding none of them.
        /// </summary>
        internal static string GetODataFilterMultiSelectLookup(SearchCondition condition)
        {
            string oDataFilter;

            var lookups = condition.TypedValue.GetValueAsLookups();
            var dataValuePropertyDef = condition.Expression.DataPropertyValuePropertyDef;

            List<string> lookupTokens = new List<string>();

            foreach (Lookup l in lookups)
            {
                // Items 4 and 9 of property 1020 give "p1020-4" and "p1020-9". They are joined
                // with ',' to match the delimiter passed to search-in.
                lookupTokens.Add($"p{dataValuePropertyDef}-{GetStringIdForLookup(l)}");
            }
            
            var index = "metadata/l";

            if (condition.ConditionType == MFConditionType.MFConditionTypeEqual ||
                condition.ConditionType == MFConditionType.MFConditionTypeNotEqual)
            {
                // Unlike the single-lookup case, the joined tokens go through SearchFilter.Create,
                // which quotes and escapes them as one string literal.
                var startExpression = $"{index}/{ODataFiltersUtils.AnyOperator}(p: {ODataFiltersUtils.SearchInOperator}(p, {SearchFilter.Create($@"{string.Join(",", lookupTokens)}")}, ',' ))";

                if (condition.ConditionType == MFConditionType.MFConditionTypeNotEqual)
                {
                    oDataFilter = $"{ODataFiltersUtils.NotOperator}({startExpression})";
                }
                else
                {
                    oDataFilter = startExpression;
                }
            }
            else
            {
                throw new NotImplementedException($"Condition Type not supported.");
            }

            return oDataFilter;
        }

        /// <summary>
        /// Returns the external repository object ID when it is non-blank, and otherwise the
        /// numeric item ID as text. Both lookup builders use this so index tokens line up with
        /// either kind of object.
        /// </summary>
        internal static string GetStringIdForLookup(Lookup x)
        {
            if (!string.IsNullOrWhiteSpace(x.ExternalRepositoryObjectID))
            {
                return x.ExternalRepositoryObjectID;
            }

            return x.Item.ToString();
        }
    }
}
