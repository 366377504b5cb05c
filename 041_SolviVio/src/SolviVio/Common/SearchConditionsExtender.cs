using System;
using System.Linq;
using System.Collections.Generic;
using MFilesAPI;
using SolviVio.Configuration.JsonAdaptor;

namespace SolviVio.Common
{
    /// <summary>
    /// Some convenient extension methods for the <see cref="SearchConditions"/> class.
    /// </summary>
    public static class SearchConditionsExtender
    {
        /// <summary>
        /// ID of the built-in users value list.
        /// </summary>
        private const int UsersValueListID = 6;

        /// <summary>
        /// ID used for an unknown value list or property definition.
        /// </summary>
        private const int UnknownID = -1;

        /// <summary>
        /// ID of the unknown user.
        /// </summary>
        private const int UnknownUserID = -100;

        /// <summary>
        /// ID of the user placeholder.
        /// </summary>
        private const int PlaceholderUserID = -103;

        #region Methods
        /// <summary>
        /// This will exclude deleted objects from the search.
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public static SearchConditions excludeDeleted(this SearchConditions search)
        {
            // Matches only objects whose deleted status is false.
            AddStatusCondition(search, MFStatusType.MFStatusTypeDeleted, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeBoolean, false);
            return search;
        }


        /// <summary>
        /// Add a status condition.
        /// </summary>
        /// <param name="search"></param>
        /// <param name="sType">Status type.</param>
        /// <param name="cType">Condition type.</param>
        /// <param name="dType">Data type.</param>
        /// <param name="v">Value.</param>
        /// <returns></returns>
        public static SearchConditions AddStatusCondition(this SearchConditions search, MFStatusType sType, MFConditionType cType, MFDataType dType, object v)
        {
            SearchCondition cond = new SearchCondition();
            cond.Expression.SetStatusValueExpression(sType, null);
            cond.ConditionType = cType;
            cond.TypedValue.SetValue(dType, v);
            // Index -1 appends; every helper here adds a further condition, and a search requires
            // all of them to match.
            search.Add(-1, cond);
            return search;
        }


        /// <summary>
        /// This method will add a property search condition
        /// </summary>
        /// <param name="search">search to extend</param>
        /// <param name="propID">property id</param>
        /// <param name="cType">condition type</param>
        /// <param name="dType">data type</param>
        /// <param name="v">value to search on</param>
        /// <returns></returns>
        public static SearchConditions AddPropertyCondition(this SearchConditions search, int propID, MFConditionType cType, MFDataType dType, Object v)
        {
            SearchCondition cond = new SearchCondition();
            cond.Expression.DataPropertyValuePropertyDef = propID;
            cond.ConditionType = cType;
            cond.TypedValue.SetValue(dType, v);
            search.Add(-1, cond);
            return search;
        }


        /// <summary>
        /// This method will add a property search condition
        /// </summary>
        /// <param name="search">search to extend</param>
        /// <param name="propID">property id</param>
        /// <param name="cType">condition type</param>
        /// <param name="tv">Typed Value</param>
        /// <returns></returns>
        public static SearchConditions AddPropertyCondition(this SearchConditions search, int propID, MFConditionType cType, TypedValue tv)
        {
            SearchCondition cond = new SearchCondition();
            cond.Expression.DataPropertyValuePropertyDef = propID;
            cond.ConditionType = cType;
            // The caller's TypedValue is assigned directly; its data type must suit the condition
            // type.
            cond.TypedValue = tv;
            search.Add(-1, cond);
            return search;
        }


        /// <summary>
        /// Using a condition statement, this will return all results that match a specified criteria.
        /// * Warning * - This is a very long query, sudjest you only use when alternatives arnt avaiabel
        /// </summary>
        /// <param name="search">search to extend</param>
        /// <param name="objType">Object Type to search on</param>
        /// <param name="cType">condition type</param>
        /// <param name="tv">Typed Value / The value to search for</param>
        /// <returns></returns>
        public static SearchConditions AddAnyPropertyCondition(this SearchConditions search, int objType, MFConditionType cType, TypedValue tv)
        {
            SearchCondition cond = new SearchCondition();
            // A lookup expression on objType with no parent/child behaviour, so the condition
            // applies to any property that refers to objType.
            cond.Expression.SetTypedValueExpression(MFDataType.MFDatatypeLookup, objType, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            cond.ConditionType = cType;
            cond.TypedValue = tv;
            search.Add(-1, cond);
            return search;
        }

        /// <summary>
        /// This method extends the Mfiles SearchConditions class with
        /// the ObjectTypeID method used to refine searches by
        /// type.
        /// </summary>
        /// <param name="search">The search object to extend</param>
        /// <param name="objTypeID">The type to filter results on</param>
        /// <returns>The updated SearchCondtions object</returns>
        public static SearchConditions ObjectTypeID(this SearchConditions search, int objTypeID)
        {
            // Object type is compared as a lookup, whereas object ID below is compared as an
            // integer.
            AddStatusCondition(search, MFStatusType.MFStatusTypeObjectTypeID, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeLookup, objTypeID);
            return search;
        }


        /// <summary>
        /// This method extends the Mfiles SearchConditions class with
        /// the ObjectID method used to refine searches by
        /// the object id.
        /// </summary>
        /// <param name="search">The search object to extend</param>
        /// <param name="objID">The ID to filter results on</param>
        /// <returns>The updated SearchCondtions object</returns>
        public static SearchConditions ObjectID(this SearchConditions search, int objID)
        {
            AddStatusCondition(search, MFStatusType.MFStatusTypeObjectID, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeInteger, objID);
            return search;
        }


        /// <summary>
        /// This method extends the Mfiles SearchConditions class with
        /// the NotObjectID method used to refine searches by
        /// excluding the object id.
        /// </summary>
        /// <param name="search">The search object to extend</param>
        /// <param name="objID">The ID to exclude results on</param>
        /// <returns>The updated SearchCondtions object</returns>
        public static SearchConditions NotObjectID(this SearchConditions search, int objID)
        {
            AddStatusCondition(search, MFStatusType.MFStatusTypeObjectID, MFConditionType.MFConditionTypeNotEqual, MFDataType.MFDatatypeInteger, objID);
            return search;
        }


        /// <summary>
        /// This method extends the Mfiles SearchConditions class with
        /// the ObjectClassID method used to refine searches by
        /// class.
        /// </summary>
        /// <param name="search">The search object to extend</param>
        /// <param name="classID">The class to filter results on</param>
        /// <returns>The updated SearchCondtions object</returns>
        public static SearchConditions ObjectClassID(this SearchConditions search, int classID)
        {
            // Class is matched through the built-in Class property, not through a status value.
            AddPropertyCondition(search, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeLookup, classID);
            return search;
        }
        /// <summary>
        /// This method extends the Mfiles SearchConditions class with
        /// the ObjectClassID method used to refine searches by
        /// class with multiple id's.
        /// </summary>
        /// <param name="search">The search object to extend</param>
        /// <param name="classIDs">The classes to filter results on</param>
        /// <returns>The updated SearchCondtions object</returns>
        public static SearchConditions ObjectClassID(this SearchConditions search, int[] classIDs)
        {
            AddPropertyCondition(search, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeMultiSelectLookup, classIDs);
            return search;
        }

        /// <summary>
        /// This method extends the Mfiles SearchConditions class with
        /// the NameOrTitle method used to refine searches by
        /// Name or Title.
        /// </summary>
        /// <param name="search">The search object to extend</param>
        /// <param name="name">The string to filter results for</param>
        /// <returns>The updated SearchCondtions object</returns>
        public static SearchConditions NameOrTitle(this SearchConditions search, string name)
        {
            // Equal on text, so only the whole title matches, not part of it.
            AddPropertyCondition(search, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeText, name);
            return search;
        }


        /// <summary>
        /// This method extends the Mfiles SearchConditions class with
        /// the BetweenDates method used to refine searches by
        /// values between two dates.
        /// </summary>
        /// <param name="search">The search object to extend</param>
        /// <param name="propId">The PropertyDef to search date range for</param>
        /// <param name="startDate">The beginning date</param>
        /// <param name="endDate">The ending date</param>
        /// <returns>The updated SearchCondtions object</returns>
        public static SearchConditions BetweenDates(this SearchConditions search, int propId, DateTime startDate, DateTime endDate)
        {
            //make it inclusive -- greater equal startdate and less equal enddate
            AddPropertyCondition(search, propId, MFConditionType.MFConditionTypeGreaterThanOrEqual, MFDataType.MFDatatypeDate, startDate);
            // Both bounds are inclusive: a 1 Jan to 31 Jan range matches both 1 Jan and 31 Jan. If
            // startDate is after endDate, nothing can match.
            AddPropertyCondition(search, propId, MFConditionType.MFConditionTypeLessThanOrEqual, MFDataType.MFDatatypeDate, endDate);
            return search;
        }


        /// <summary>
        /// This method extends the Mfiles SearchConditions class with
        /// the DateRangeIntersects method used to refine searches by
        /// values between two dates.
        /// startDatePropDef <= endDate && endDatePropDef >= start
        /// </summary>
        /// <param name="search">The search object to extend</param>
        /// <param name="startDatePropId">The PropertyDef to search start date range for</param>
        /// <param name="endDatePropId">The PropertyDef to search end date range for</param>
        /// <param name="startDate">The beginning date</param>
        /// <param name="endDate">The ending date</param>
        /// <returns>The updated SearchCondtions object</returns>
        public static SearchConditions DateRangeIntersects(this SearchConditions search, int startDatePropId, int endDatePropId, DateTime startDate, DateTime endDate)
        {
            //make it inclusive -- less equal enddate and greater equal startdate
            AddPropertyCondition(search, startDatePropId, MFConditionType.MFConditionTypeLessThanOrEqual, MFDataType.MFDatatypeDate, endDate);
            // Overlap test: an object running 20 Dec to 5 Jan intersects a 1 Jan to 31 Jan range
            // because its start is on or before 31 Jan and its end is on or after 1 Jan. Touching
            // endpoints count.
            AddPropertyCondition(search, endDatePropId, MFConditionType.MFConditionTypeGreaterThanOrEqual, MFDataType.MFDatatypeDate, startDate);
            return search;
        }
        #endregion Methods

        #region utils
        /// <summary>
        /// Gets the underlying "value list" of a search condition. e.g. the value list under consideration.
        /// This is mostly usefull for expressions that are based on system properties or data properties.
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="vault"></param>
        /// <param name="valueList">-1 if no value list is defined</param>
        /// <returns>true if a value list was determined</returns>
        public static bool TryGetUnderlyingValueList(this SearchCondition condition, Vault vault, out int valueList)
        {
            //default to unknown/no values list
            valueList = UnknownID;

            //see if the expression is a status - then its user values 
            object dataStatusValueType = MFUtils.TryGetPropertyValueFromComObj(condition.Expression, "DataStatusValueType");
            // The order of the checks sets precedence: the checked-out-to status first, then a
            // value list set on a typed-value expression, then the property definition's list.
            // Checked-out-to values are users.
            if (null != dataStatusValueType && (int)dataStatusValueType == (int)MFStatusType.MFStatusTypeCheckedOutTo)
            {
                valueList = UsersValueListID;
                return true;
            }

            // try use value list from data typed value exp - this is usually for constants
            object dataTypedValueValueList = MFUtils.TryGetPropertyValueFromComObj(condition.Expression, "DataTypedValueValueList");
            // -1 means the expression names no value list, so the next source is tried.
            if (null != dataTypedValueValueList && (int)dataTypedValueValueList != UnknownID)
            {
                valueList = condition.Expression.DataTypedValueValueList;
                return true;
            }

            // try use value list of a property defeinetion
            object dataPropertyValuePropertyDef = MFUtils.TryGetPropertyValueFromComObj(condition.Expression, "DataPropertyValuePropertyDef");
            if (null != dataPropertyValuePropertyDef && (int)dataPropertyValuePropertyDef != UnknownID)
            {
                try
                {
                    int propDef = (int)dataPropertyValuePropertyDef;
                    // Any failure here, e.g. an unknown property ID, leaves valueList at -1 and
                    // returns false.
                    PropertyDef pd = vault.PropertyDefOperations.GetPropertyDef(propDef);
                    valueList = pd.ValueList;
                    return true;
                }
                catch // failed to look up property
                {
                    // swallow
                }
            }
            //when all else fails, don't know
            return false;
        }
        
        /// <summary>
        /// Tells if the object matches the search conditions.
        /// </summary>
        /// <param name="scja"></param>
        /// <param name="objVerEx"></param>
        /// <param name="equalsNullIsMissing">Tells if "equals null" conditions also match properties that are missing.</param>
        /// <param name="userId">The employee/user to use ob substituting current user values.</param>
        /// <returns></returns>
        public static bool IsMatch(this SearchConditionsJA scja, ObjVerEx objVerEx, bool equalsNullIsMissing = false, int userId = UnknownUserID)
        {
            // Checked first because the vault used for conversion comes from objVerEx.
            if (objVerEx == null)
                throw new ArgumentNullException("objVerEx");

            // The loops below edit these converted API conditions.
            SearchConditions searchConditions = scja.ToApiObject(objVerEx.Vault);

            if (true == equalsNullIsMissing)
            {
                // Before running through the standard logic, remove any 'isnull' checks containing nulls
                // for missing properties.
                for (int scounter = searchConditions.Count;
                    scounter > 0;
                    scounter--)
                {
                    // The collection is 1-based and is walked from the end, so Remove(scounter)
                    // never shifts an index still to be visited.
                    SearchCondition sc = searchConditions[scounter];
                    if (sc.ConditionType == MFConditionType.MFConditionTypeEqual)
                    {
                        // Either a null raw value or an API NULL value counts as an "equals empty"
                        // condition.
                        if (sc.TypedValue.Value == null || sc.TypedValue.IsNULL())
                        {
                            // Is PDv.
                            if (sc.Expression.Type == MFExpressionType.MFExpressionTypeDataPropertyValue)
                            {
                                // Not current property.
                                if (null == sc.Expression.IndirectionLevels || sc.Expression.IndirectionLevels.Count == 0)
                                {
                                    // Only direct properties without indirection get here. If the
                                    // property has a value, the whole match fails at once because
                                    // all conditions must hold. If it does not, the condition is
                                    // dropped so that the missing property counts as a match.
                                    if (objVerEx.Properties.HasValue(sc.Expression.DataPropertyValuePropertyDef))
                                    {
                                        // Property exists, and is not null - can't be a match.
                                        return false;
                                    }
                                    else
                                    {
                                        // Remove the condition.
                                        searchConditions.Remove(scounter);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Substitution runs only when a user ID is passed; the default -100 leaves the
            // conditions untouched.
            if (userId != UnknownUserID)
            {
                // Replace all values of current user (from user placeholder) with this user. Also substitute the user for substituted users if case is user group and value list is users

                // Loop through search conditions and replace any user values
                for (int scounter = 1; scounter <= searchConditions.Count; scounter++)
                {
                    // Forward 1-based walk; this loop removes nothing, so the indexes stay stable.
                    SearchCondition sc = searchConditions[scounter];
                    var typedVal = sc.TypedValue;

                    // check underlying value list
                    int underlyingValueList;
                    // The return value is not used; an unknown list leaves -1, so such conditions
                    // are skipped below.
                    TryGetUnderlyingValueList(sc, objVerEx.Vault, out underlyingValueList);

                    // Matters most specifically for the user placeholder because only operator allowed for users specific comparison
                    if (typedVal.DataType == MFDataType.MFDatatypeLookup &&
                                (typedVal.GetLookupID() == UnknownUserID || typedVal.GetLookupID() == PlaceholderUserID))
                    {
                        // If value list is not users then move on to next one
                        UserOrUserGroupIDs substitutedUsers = null;
                        // Only conditions on the users list are rewritten; -100 or -103 in any
                        // other list is left as is.
                        if (underlyingValueList != UsersValueListID)
                            continue;

                        // Only the placeholder -103 pulls in substitutes; the unknown user -100 is
                        // replaced by userId alone.
                        if (typedVal.GetLookupID() == PlaceholderUserID)
                        {
                            try
                            {
                                // A failure is logged and falls back to plain userId.
                                substitutedUsers = GetSubstitutedUsers(objVerEx.Vault, userId);
                            }
                            catch (Exception e)
                            {
                                // Swallow so that we don't break normal search logic
                                SysUtils.ReportErrorToEventLog(e);
                            }
                        }

                        // If there are any substituted users then build a multiselect lookup from those
                        if (null != substitutedUsers && substitutedUsers.Count > 0)
                        {
                            // Example: if GetUsersBySubstituteUser returns 7 and 9 for user 5, the
                            // value becomes the multi-select 7, 9, 5. This changes the data type
                            // from single to multi-select lookup.
                            Lookups lookups = new LookupsClass();
                            AddUsersToLookups(substitutedUsers, lookups);
                            typedVal.SetValueToMultiSelectLookup(lookups);
                        }
                        else
                        {
                            // Otherwise simply set user name
                            Lookup lookup = typedVal.GetValueAsLookup();
                            // Reuses the existing lookup, so only the item changes.
                            lookup.Item = userId;
                            typedVal.SetValueToLookup(lookup);
                        }
                    }
                    else if (typedVal.DataType == MFDataType.MFDatatypeMultiSelectLookup) // Use case - user assigned is group
                    {
                        // If value list is not users then move on to next one
                        // Multi lookups
                        // Loop through lookups and replace if any contain the unknown user
                        UserOrUserGroupIDs substitutedUsers = null;
                        // The typed value is reset only when some entry was rewritten.
                        bool substituted = false;
                        Lookups lookups = typedVal.GetValueAsLookups();

                        foreach (Lookup lookup in lookups)
                        {
                            // Both -100 and -103 become userId, but only -103 fetches substitutes.
                            // With several placeholders, the substitutes are fetched each time and
                            // the last result is kept.
                            if (lookup.Item == UnknownUserID || lookup.Item == PlaceholderUserID)
                            {
                                if (underlyingValueList == UsersValueListID)
                                {
                                    if (lookup.Item == PlaceholderUserID)
                                    {
                                        try
                                        {
                                            substitutedUsers = GetSubstitutedUsers(objVerEx.Vault, userId);
                                        }
                                        catch (Exception e)
                                        {
                                            // Swallow so that we don't break normal search logic
                                            SysUtils.ReportErrorToEventLog(e);
                                        }
                                    }
                                    // Changes the lookup inside the lookups collection that is
                                    // written back below.
                                    lookup.Item = userId;
                                    substituted = true;
                                }
                            }
                        }

                        // If a lookup was replaced then reset typed value (don't otherwise, to bypass more expensive databinding magic
                        if (substituted)
                        {
                            // substitutedUsers is null when there was no placeholder or the fetch
                            // failed, and then nothing is added. Otherwise the appended list also
                            // contains userId, which the replaced entry already holds.
                            AddUsersToLookups(substitutedUsers, lookups);
                            typedVal.SetValueToMultiSelectLookup(lookups);
                        }
                    }
                }
            }

            // Matches against the properties held by objVerEx, using the edited conditions.
            return objVerEx.Vault.ObjectOperations.MatchesSearchConditionsEx(objVerEx.Info,
                                                                        searchConditions,
                                                                        objVerEx.Properties, 
                                                                        null);
        }

        /// <summary>
        /// Validate every lookup condition of a search for broken references and optionally get
        /// a parsed search condition string.
        /// </summary>
        /// <param name="scja"></param>
        /// <param name="vault"></param>
        /// <param name="validationResult"></param>
        /// <param name="configuration"></param>
        /// <param name="itemType"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public static bool Validate(this SearchConditionsJA scja, Vault vault, Configuration.ValidationResultBase validationResult, Configuration.IConfiguration configuration, string itemType, string item)
        {
            bool isSuccess = true;

            // Failures make the result false and are reported with true. Warnings are reported
            // with false and leave the result unchanged. Other finding types are ignored.
            foreach (var result in scja.Validate(vault, item))
            {
                if (result.Type == Configuration.ValidationFindingType.Error)
                {
                    isSuccess = false;
                    validationResult.ReportCustomFailure(configuration, itemType, result.Reference, result.Description, true);
                }
                else if (result.Type == Configuration.ValidationFindingType.Warning)
                {
                    validationResult.ReportCustomFailure(configuration, itemType, result.Reference, result.Description, false);
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Returns the users from GetUsersBySubstituteUser with userID appended as a user account,
        /// so a successful call never returns an empty list.
        /// </summary>
        private static UserOrUserGroupIDs GetSubstitutedUsers(Vault vault, int userID)
        {
            var assignees = vault.UserSettingOperations.GetUsersBySubstituteUser(userID);

            UserOrUserGroupID substitutedUser = new UserOrUserGroupIDClass();
            substitutedUser.UserOrGroupID = userID;
            substitutedUser.UserOrGroupType = MFUserOrUserGroupType.MFUserOrUserGroupTypeUserAccount;
            assignees.Add(-1, substitutedUser);

            return assignees;
        }

        /// <summary>
        /// Null or empty users leaves lookups unchanged. Every entry is added under the users list,
        /// 6, without looking at UserOrGroupType.
        /// </summary>
        private static void AddUsersToLookups(UserOrUserGroupIDs users, Lookups lookups)
        {
            if (null != users && users.Count > 0)
            {
                foreach (UserOrUserGroupID userOrGroup in users)
                {
                    Lookup user = new LookupClass();
                    user.ObjectType = UsersValueListID;
                    user.Item = userOrGroup.UserOrGroupID;
                    lookups.Add(-1, user);
                }
            }
        }
        #endregion
    }
}
