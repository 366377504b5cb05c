/*
 * Suggests values for a target property from the current user's earlier objects in an M-Files
 * vault. GetUserHistorySuggestions gets objects through FindObjectsWithProperty, which builds its
 * filter in TryBuildSearchConditions. It sorts them by a configured date property and tallies each
 * distinct lookup ObjID or text value with a count and its latest date. It then drops rare values
 * and scores the rest from recency and frequency. IsRecentlyUsed reuses the same base conditions
 * to ask whether any of several candidate strings occurs on at least one matching object. Both
 * entry points log errors to the shared dashboard message object and rethrow.
 */
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using CyviRel.AIVaultAppFramework.Models;
using CyviRel.Extensibility.IntelligenceServices;
namespace CyviRel.IntelligenceServices.Libs
{
    public partial class HistoryExtractor
        {
            /// <summary>
            /// Shared by the object search in FindObjectsWithProperty and the count in
            /// IsRecentlyUsed, so changing it between calls changes both.
            /// </summary>
            public MFilesAPI.MFSearchFlags SearchFlags { get; set; } = MFSearchFlags.MFSearchFlagDisableRelevancyRanking;
            /// <summary>
            /// Receives every debug and error message this class writes; it is set once in the
            /// constructor.
            /// </summary>
            private LoggableDashboardMessageData dashboardMessageData;
            public HistoryExtractor(LoggableDashboardMessageData dashboardMessageData)
            {
                this.dashboardMessageData = dashboardMessageData;
            }


            /// <summary>
            /// Returns a list of suggestions based on user creation/modification history.
            /// </summary>
            public IList<UserHistorySuggestion> GetUserHistorySuggestions(MetadataRequest request, Vault vault, int propertyId, HistoryExtractorLibConfiguration configuration)
            {
                //Creates dictionaries to store Userhistory suggestions
                var suggestionsByValue = new Dictionary<string, UserHistorySuggestion>();
                // ObjIdComparer makes two ObjID instances with the same ID, type and external
                // identifiers share one entry. The text dictionary above uses the default
                // case-sensitive string keys, so "Foo" and "foo" are counted separately.
                var suggestionsByObjId = new Dictionary<ObjID, UserHistorySuggestion>(new ObjIdComparer());

                // Stays empty and is returned as is on the early exit, when the search finds
                // nothing, or when no value passes the filter.
                List<UserHistorySuggestion> filteredSuggestions = new List<UserHistorySuggestion>();
                try
                {
                    //Gets the current logged in user ID
                    int userId = vault.CurrentLoggedInUserID;
                    //Retrives the properties with property ID
                    var results = FindObjectsWithProperty(request, vault, propertyId, userId, configuration);

                    //Gets the existing metadata of the target property from the current value
                    PropertyValue existingMetadata = GetExistingMetadataProperty(request, propertyId);

                    // When OnlyEmptyProperties is set and the target property already holds a
                    // non-null, initialized value in the request, no suggestions are returned.
                    if ((configuration.OnlyEmptyProperties) && (existingMetadata != null) 
                        && (!existingMetadata.Value.IsNULL()) && (!existingMetadata.Value.IsUninitialized())
                        )
                    {
                        return filteredSuggestions; 
                    }

                    // Now is the upper end of the recency scale in AssignConfidence; minDate, set
                    // below, is the lower end.
                    DateTime maxDate = DateTime.Now;
                    DateTime minDate;
                    // Throws for a SortBy value outside the three known keys; the catch below logs
                    // it and rethrows.
                    int sortProperty = GetSortPropertyIdFromConfiguration(configuration); //maps sort key from dropdown to property id

                    dashboardMessageData.AddMsg(String.Format("Using sort key for recency: {0}", configuration.SortBy), LogLevel.Debug); 
                    // The ordering is lazy and is re-run by ToList, Last and the foreach.
                    // GetDateTime gives DateTime.MaxValue to objects whose sort property is
                    // missing or empty, so those sort first as if newest.
                    IEnumerable<PropertyValues> sortedResults = results.OrderByDescending(props => GetDateTime(properties: props, propertyId: sortProperty, includeHoursAndSeconds: true, convertToLocalTime: false));
                    // The number of found objects is the denominator of the frequency ratio. For
                    // example, a value seen on 4 of 10 objects gets a ratio of 0.4. Objects that
                    // lack the target property still count here.
                    int maxFrequency = sortedResults.ToList().Count;

                    // With no objects found, nothing is tallied and the empty list is returned.
                    if (maxFrequency > 0)
                    {
                        // Get the minimum valid datetime 
                        minDate = GetDateTime(properties: sortedResults.Last(), propertyId: sortProperty, includeHoursAndSeconds: true, convertToLocalTime: false);

                        // Iterating through each of the objects found from the search
                        foreach (var row in sortedResults)
                        {
                            // Placeholder until the target property is found in this object's
                            // property list; if it appears more than once, the last one wins.
                            var prop = new PropertyValue();
                            var foundProperty = false;

                            // Iterating through each of the property values of the object and searching for the propertyId of the source property
                            foreach (PropertyValue iProp in row)
                            {
                                if (iProp.PropertyDef == propertyId)
                                {
                                    prop = iProp;
                                    foundProperty = true;
                                }
                            }

                            // Objects whose property list lacks the target property add nothing to
                            // any tally.
                            if (foundProperty)
                            {
                                // Every value taken from this object, including each lookup of a
                                // multi-select, shares this one date.
                                DateTime docRecencyDate = GetDateTime(properties: row, propertyId: sortProperty, includeHoursAndSeconds: true, convertToLocalTime: false);

                                // Lookup types are tallied by ObjID. Every other data type is
                                // tallied by its unlocalized text, so numbers, dates and booleans
                                // are keyed by their text form.
                                switch (prop.Value.DataType)
                                {
                                    // A multi-select lookup adds one occurrence for each of its
                                    // lookups.
                                    case MFDataType.MFDatatypeMultiSelectLookup:
                                        var lus = prop.Value.GetValueAsLookups();
                                        foreach (Lookup lu in lus)
                                        {
                                            ProcessObjId(suggestionsByObjId, lu.GetAsObjVer().ObjID, docRecencyDate, existingMetadata);
                                        }
                                        break;
                                    case MFDataType.MFDatatypeLookup:
                                        var lookup = prop.Value.GetValueAsLookup();
                                        ProcessObjId(suggestionsByObjId, lookup.GetAsObjVer().ObjID, docRecencyDate, existingMetadata);
                                        break;
                                    default:
                                        // Text values are keyed by exact string, so spacing or
                                        // case differences make separate suggestions.
                                        var text = prop.GetValueAsUnlocalizedText();
                                        ProcessText(suggestionsByValue, text, docRecencyDate, existingMetadata);
                                        break;
                                }
                            }
                        }
                        // Reference suggestions are added first, but the final ordering depends
                        // only on confidence.
                        filteredSuggestions.AddRange(suggestionsByObjId.Values);
                        filteredSuggestions.AddRange(suggestionsByValue.Values);

                        // Values seen fewer than MinFrequency times are dropped before scoring;
                        // with the default of 2, a value seen once never appears. The rest are
                        // scored and ordered from highest to lowest confidence.
                        filteredSuggestions = filteredSuggestions
                            .Where(s => s.Frequency >= configuration.MinFrequency)
                            .Select(s => AssignConfidence(s, minDate, maxDate, configuration.MinFrequency, maxFrequency))
                            .OrderByDescending(s => s.Confidence)
                            .ToList();
                    }
                }
                catch (Exception e)
                {
                    // The full exception text is logged, and the bare throw keeps the original
                    // stack trace for the caller.
                    dashboardMessageData.AddMsg("General error: " + e.ToString(), LogLevel.Error);
                    throw;
                }

                return filteredSuggestions;
            }

            /// <summary>
            /// Tests the query strings in order and stops at the first one that matches at least
            /// one object under the same conditions used for suggestions. match receives that
            /// string, or stays null when the result is false.
            /// </summary>
            public bool IsRecentlyUsed(MetadataRequest request, Vault vault, int propertyId, HistoryExtractorLibConfiguration configuration, out string match, params String[] queryStrings)
            {
                match = null;
                // With no query strings, returns false without touching the vault.
                if (queryStrings.Length < 1)
                {
                    return false;
                }

                try
                {
                    int userId = vault.CurrentLoggedInUserID;
                    // Each guard mirrors FindObjectsWithProperty: an unknown or non-searchable
                    // property, or a SameClassOnly policy with no class in the request, gives
                    // false instead of an error.
                    if(!TryGetPropertyDef(vault, propertyId, out var propertyDef))
                    {
                        return false;
                    }

                    if (!propertyDef.ObjectsSearchableByThisProperty)
                    {
                        return false;
                    }

                    if (!TryBuildSearchConditions(request, vault, propertyId, userId, configuration, out var baseConditions))
                    {
                        return false;
                    }

                    Func<string, SearchCondition> getSearchCondition;
                    // Only text, lookup and multi-select lookup properties can be checked; any
                    // other data type returns false.
                    switch (propertyDef.DataType)
                    {
                        case MFDataType.MFDatatypeText:
                            // Builds an equality condition on the target property with the
                            // candidate string as a text value.
                            getSearchCondition = x =>
                            {
                                var sc = new SearchCondition();
                                sc.ConditionType = MFConditionType.MFConditionTypeEqual;
                                sc.Expression.SetPropertyValueExpression(propertyId, MFParentChildBehavior.MFParentChildBehaviorNone, null);
                                sc.TypedValue.SetValue(MFDataType.MFDatatypeText, x);
                                return sc;
                            };
                            break;
                        case MFDataType.MFDatatypeLookup:
                        case MFDataType.MFDatatypeMultiSelectLookup:
                            getSearchCondition = x => GetLookupSearchCondition(propertyDef, x);
                            break;
                        default:
                            return false;
                    }

                    foreach (var queryString in queryStrings)
                    {
                        var condition = getSearchCondition(queryString);
                        // A null condition skips that string rather than running a search without
                        // it.
                        if (condition != null)
                        {
                            // Each string gets a fresh copy of the base conditions. Adding to
                            // baseConditions itself would pile up conditions, and later strings
                            // would then also have to match every earlier one.
                            var conditions = baseConditions.Clone();
                            conditions.Add(-1, condition);
                            // Only a count is requested, so no object data is fetched; any count
                            // above zero is a match.
                            if (vault.ObjectSearchOperations.GetObjectCountInSearch(conditions, SearchFlags) > 0)
                            {
                                match = queryString;
                                return true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    dashboardMessageData.AddMsg("General error: " + e.ToString(), LogLevel.Error);
                    throw;
                }

                return false;
            }

            /*********** Functions below are helpers for core functions above ***********/

            private int GetSortPropertyIdFromConfiguration(HistoryExtractorLibConfiguration configuration)
            {
                // Maps the configured key to the built-in date property used both for sorting and
                // for the MaxAge filter.
                switch (configuration.SortBy)
                {
                    case HistoryExtractorLibConfiguration.SortKey.LastModifiedDate:
                        return (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified;
                    case HistoryExtractorLibConfiguration.SortKey.CreatedDate:
                        return (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated;
                    case HistoryExtractorLibConfiguration.SortKey.StatusChangedDate:
                        return (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStatusChanged;
                    default:
                        throw new Exception(String.Format("Unknown sort key: {0}", configuration.SortBy));
                }
            }

            /// <summary>
            /// Skips an ObjID that the target property already holds in the request, so current
            /// values are not suggested again. Otherwise it starts a tally for the ObjID or adds to
            /// the existing one.
            /// </summary>
            private void ProcessObjId(Dictionary<ObjID, UserHistorySuggestion> suggestionsByObjId, ObjID objId, DateTime recencyDate, PropertyValue existingPropertyValue)
            {
                // The exclusion check runs only when the request has a non-null, initialized value
                // for the target property.
                if (objId != null && existingPropertyValue != null
                    && !existingPropertyValue.Value.IsNULL() && !existingPropertyValue.Value.IsUninitialized())
                {
                    var objIdComparer = new ObjIdComparer();
                    //Checks if the data type is multi-select lookup and special handling is needed
                    if (existingPropertyValue.Value.DataType == MFDataType.MFDatatypeMultiSelectLookup)
                    {
                        var lus = existingPropertyValue.Value.GetValueAsLookups();
                        foreach(Lookup lu in lus)
                        {
                            if(objIdComparer.Equals(lu.GetAsObjVer().ObjID, objId))
                            {
                                return;
                            }
                        }
                    }
                    else
                    {
                        var existingLu = existingPropertyValue.Value.GetValueAsLookup();
                        if (objIdComparer.Equals(existingLu.GetAsObjVer().ObjID, objId))
                        {
                            return;
                        }
                    }
                }

                // The first sighting creates a reference suggestion with frequency 1 and this
                // object's date; later sightings go through UpdateSuggestion.
                if (!suggestionsByObjId.ContainsKey(objId))
                {
                    var suggestion = new UserHistoryVaultReferenceSuggestion(objId, recencyDate);
                    suggestionsByObjId.Add(objId, suggestion);
                }
                else
                {
                    UpdateSuggestion(suggestionsByObjId, objId, recencyDate);
                }
            }

            /// <summary>
            /// Skips a text value equal to the property's current value, ignoring case, then starts
            /// or extends its tally. For example, a current value of "Invoice" suppresses
            /// "INVOICE", but the tally keys themselves stay case-sensitive.
            /// </summary>
            private void ProcessText(Dictionary<string, UserHistorySuggestion> suggestionsByTextValue, string suggestedValue, DateTime recencyDate, PropertyValue existingPropertyValue)
            {
                if (suggestedValue != null && existingPropertyValue != null
                    && !existingPropertyValue.Value.IsNULL() && !existingPropertyValue.Value.IsUninitialized())
                {
                    var existingValue = existingPropertyValue.GetValueAsUnlocalizedText();
                    if(existingValue != null && existingValue.ToLower() == suggestedValue.ToLower())
                    {
                        return;
                    }
                }

                if (!suggestionsByTextValue.ContainsKey(suggestedValue))
                {
                    var suggestion = new UserHistoryTextValueSuggestion(suggestedValue, recencyDate);
                    suggestionsByTextValue.Add(suggestedValue, suggestion);
                }
                else
                {
                    UpdateSuggestion(suggestionsByTextValue, suggestedValue, recencyDate);
                }
            }

            /// <summary>
            /// Callers reach this only after ContainsKey succeeds, so the lookup always finds an
            /// entry. It adds one to Frequency and keeps the later of the stored date and this
            /// object's date.
            /// </summary>
            private void UpdateSuggestion<T>(Dictionary<T, UserHistorySuggestion> suggestionsByValue, T propertyValue, DateTime recencyDate)
            {
                // Already handled with has key check
                suggestionsByValue.TryGetValue(propertyValue, out UserHistorySuggestion updatedSuggestion); 

                updatedSuggestion.Frequency++;
                // Rows arrive newest first, so the stored date is usually already the latest. The
                // comparison keeps the maximum whatever the order.
                if (recencyDate > updatedSuggestion.RecencyDate)
                {
                    updatedSuggestion.RecencyDate = recencyDate;
                }
            }

            // generates confidence from the recency and frequency of objects
            private UserHistorySuggestion AssignConfidence(UserHistorySuggestion suggestion, DateTime minDate, DateTime maxDate, int minFrequency, int maxFrequency)
            {
                // offset places the suggestion's latest date between the oldest result date (0)
                // and now (1). Squaring it favours recent values, and the square root lifts low
                // frequencies. For example, with the oldest result 100 days ago, a latest use 25
                // days ago, and 4 of 10 objects: (0.75² + √0.4) / 2 ≈ (0.5625 + 0.632) / 2 ≈ 0.60.
                var offset = (double)(suggestion.RecencyDate.Ticks - minDate.Ticks) / (maxDate.Ticks - minDate.Ticks);
                var frequency = (double)suggestion.Frequency / maxFrequency;

                var rawConfidence = ((Math.Pow(offset, 2)) + Math.Sqrt(frequency)) / 2;

                // The suggestion is changed in place and also returned, so the LINQ Select in
                // GetUserHistorySuggestions can chain it.
                suggestion.Confidence = rawConfidence;

                return suggestion;

            }

            /// <summary>
            /// Returns all objects with a specific property, with certain search conditions
            /// </summary>
            public IEnumerable<PropertyValues> FindObjectsWithProperty(MetadataRequest request, Vault vault, int propertyId, int userId, HistoryExtractorLibConfiguration configuration)
            {
                //Retrives the property Def from teh object and gets the property Definition
                if (!TryGetPropertyDef(vault, propertyId, out var propertyDef))
                {
                    // Each guard returns an empty list rather than throwing, so the caller sees
                    // zero results and returns no suggestions.
                    return new List<PropertyValues>();
                }

                if (!propertyDef.ObjectsSearchableByThisProperty)
                {
                    return new List<PropertyValues>();
                }

                // Fails only when SameClassOnly is configured and the request carries no class.
                if (!TryBuildSearchConditions(request, vault, propertyId, userId, configuration, out var sc))
                {
                    return new List<PropertyValues>();
                }

                // Search for results in the vault that have the right query parameters
                var result = vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(sc, SearchFlags, false, 500, 60);

                //Retrieves all the properties of each object in the searchh results
                return vault.ObjectPropertyOperations.GetPropertiesOfMultipleObjects(result.ObjectVersions.GetAsObjVers()).Cast<PropertyValues>();
            }

            /// <summary>
            /// Gets the corresponding propertyDef for the associated property ID
            /// </summary>
            private bool TryGetPropertyDef(Vault vault, int propertyId, out PropertyDef propertyDef)
            {
                //Iterrates each of the propertydefs in the vault and returns the corresponsidng one if there is a match
                foreach (PropertyDef def in vault.PropertyDefOperations.GetPropertyDefs())
                {
                    if (def.ID == propertyId)
                    {
                        propertyDef = def;
                        return true;
                    }
                }
                propertyDef = null;
                return false;
            }

            /// <summary>
            /// Creates the search conditions for the search
            /// </summary>
            private bool TryBuildSearchConditions(MetadataRequest request, Vault vault, int propertyId, int userId, HistoryExtractorLibConfiguration configuration, out SearchConditions sc)
            {
                sc = new SearchConditions();
                if (configuration.OnlyCreatedByCurrentUser)
                {
                    // Creator and last-modifier filters compare the built-in user lookup with the
                    // current user's ID; both can be active at once.
                    sc.Add(-1, GetLookupIdSearchCondition((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy, userId));
                }
                if (configuration.OnlyLastModifiedByCurrentUser)
                {
                    sc.Add(-1, GetLookupIdSearchCondition((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, userId));
                }

                //Gets the selected class of the current document
                var selectedClass = GetExistingMetadataProperty(request, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);

                var hasSelectedClass = (selectedClass != null) 
                    && (!selectedClass.Value.IsNULL()) 
                    && (!selectedClass.Value.IsUninitialized());

                // SameClassOnly without a class gives false. SameClassIfAvailable filters by class
                // only when one is present. AnyClass, and any other enum value, adds no class
                // condition.
                switch (configuration.ClassRestriction)
                {
                    case HistoryExtractorLibConfiguration.ClassRestrictionPolicy.SameClassOnly:
                        if (!hasSelectedClass)
                        {
                            return false;
                        }
                        sc.Add(-1, GetLookupIdSearchCondition((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, selectedClass.Value.GetLookupID()));
                        break;
                    case HistoryExtractorLibConfiguration.ClassRestrictionPolicy.SameClassIfAvailable:
                        if (hasSelectedClass)
                        {
                            sc.Add(-1, GetLookupIdSearchCondition((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, selectedClass.Value.GetLookupID()));
                        }
                        break;
                    case HistoryExtractorLibConfiguration.ClassRestrictionPolicy.AnyClass:
                        break;
                }

                // A MaxAge of zero or less disables the age filter. Otherwise the sort date must
                // be on or after now minus MaxAge days; for example, 365 keeps objects from the
                // last year.
                if (configuration.MaxAge > 0)
                {
                    var sortProperty = GetSortPropertyIdFromConfiguration(configuration);
                    var minAgeDate = DateTime.Now.AddDays(configuration.MaxAge * -1);
                    sc.Add(-1, GetTimeStampSearchCondition(sortProperty, minAgeDate, MFConditionType.MFConditionTypeGreaterThanOrEqual));
                }

                sc.Add(-1, GetNotEmptySearchCondition(vault, propertyId));
                sc.Add(-1, GetNotDeletedSearchCondition());
                return true;
            }

            /// <summary>
            /// Given a propertyId, gets the existing value of the property on the object from request.ExistingMetadata.
            /// </summary>
            /// <param name="request"></param>
            /// <param name="propertyId"></param>
            /// <returns></returns>
            public static PropertyValue GetExistingMetadataProperty(MetadataRequest request, int propertyId)
            {
                foreach (PropertyValue prop in request.ExistingMetadata)
                {
                    if (prop.PropertyDef == propertyId)
                    {
                        return prop;
                    }
                }
                return null;
            }

            /// <summary>
            ///  Use the properties array to get the last modified date information
            /// </summary>
            private DateTime GetDateTime(PropertyValues properties, int propertyId, bool includeHoursAndSeconds = true, bool convertToLocalTime = false)
            {
                DateTime docRecencyDate = DateTime.MaxValue;
                if (properties.IndexOf(propertyId) >= 0)
                {
                    var typedValue = properties.SearchForProperty(propertyId).TypedValue;
                    if (!typedValue.IsNULL() && !typedValue.IsUninitialized())
                    {
                        docRecencyDate = (DateTime)typedValue.Value;

                        if (convertToLocalTime)
                        {
                            docRecencyDate = docRecencyDate.ToLocalTime();
                        }

                        if (!includeHoursAndSeconds)
                        {
                            // Zero out hours, minutes, seconds, and fractional seconds
                            docRecencyDate = new DateTime(docRecencyDate.Year, docRecencyDate.Month, docRecencyDate.Day);
                        }
                    }
                }
                return docRecencyDate;
            }

            /// <summary>
            /// Builds a NotEqual condition on the target property against a value typed with that
            /// property's own data type. TryBuildSearchConditions adds it to every search.
            /// </summary>
            private SearchCondition GetNotEmptySearchCondition(Vault vault, int propDefId)
            {
                var propertyDataType = vault.PropertyDefOperations.GetPropertyDef(propDefId).DataType;

                SearchCondition sc = new SearchCondition();
                TypedValue emptyValue = new TypedValue();
                Expression expr = new Expression();
                expr.SetPropertyValueExpression(propDefId, MFParentChildBehavior.MFParentChildBehaviorNone, null);
                emptyValue.SetValue(propertyDataType, "");
                sc.Set(expr, MFConditionType.MFConditionTypeNotEqual, emptyValue);
                return sc;
            }

            /// <summary>
            /// Matches a lookup property by item ID; it is used for the creator, last modifier and
            /// class filters.
            /// </summary>
            private SearchCondition GetLookupIdSearchCondition(int propDefId, int lookupId)
            {
                var sc = new SearchCondition();
                sc.ConditionType = MFConditionType.MFConditionTypeEqual;
                sc.Expression.SetPropertyValueExpression(propDefId, MFParentChildBehavior.MFParentChildBehaviorNone, null);
                sc.TypedValue.SetValue(MFDataType.MFDatatypeLookup, lookupId);
                return sc;
            }

            /// <summary>
            /// Requires the deleted status to be false, so deleted objects never count toward
            /// suggestions or matches.
            /// </summary>
            private SearchCondition GetNotDeletedSearchCondition()
            {
                var sc = new SearchCondition();
                sc.ConditionType = MFConditionType.MFConditionTypeEqual;
                sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted, null);
                sc.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
                return sc;
            }

            /// <summary>
            /// The comparison type is left to the caller; MaxAge uses GreaterThanOrEqual to set a
            /// lower bound on the sort date.
            /// </summary>
            private SearchCondition GetTimeStampSearchCondition(int propDefId, DateTime value, MFConditionType conditionType)
            {
                var sc = new SearchCondition();
                sc.ConditionType = conditionType;
                sc.Expression.SetPropertyValueExpression(propDefId, MFParentChildBehavior.MFParentChildBehaviorNone, null);
                sc.TypedValue.SetValue(MFDataType.MFDatatypeTimestamp, value);
                return sc;
            }
        }
}
