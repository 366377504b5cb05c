/*
 * Turns a plain string into an M-Files PropertyValue for a given property definition, choosing the
 * conversion from the definition's data type in the vault. Scalar types are parsed with
 * invariant-culture rules and wrapped directly. Lookup types split the string on '|', resolve each
 * part to a value list item by name, internal ID or display ID according to the chosen mode, drop
 * repeated items by ID, and pack the result as one lookup or a lookup list. Name searches can
 * create a missing item when the caller allows it and the session may add to that list. Parse and
 * resolve failures surface as FormatException naming the value and property ID.
 */
using SolviVio.Configuration.Logging;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace CyviRel.Aino.Helpers
{
    /// <summary>
    /// Works as a bridge between MFPropertyValues and JsonObject property values
    /// </summary>
    public static class PropertyValueUtils
    {
        /// <summary>
        /// Shared logger, used for error logs when adding a list item fails and for trace timings
        /// of ID lookups.
        /// </summary>
        private static ILogger logger = LogManager.GetLogger(typeof(PropertyValueUtils));
        /// <summary>
        /// Separator for multi-value lookup input, so "Red|Blue" becomes two parts that are
        /// resolved separately.
        /// </summary>
        private static readonly char[] SeparatorCharacters = new char[] { '|' };
        /// <summary>
        /// Message template in which {0} is the raw input value and {1} the property definition ID;
        /// most failures in this class reuse it.
        /// </summary>
        private static readonly string ErrorAssigningValueToPropDef = "Assigning value '{0}' to M-Files property definition ID {1} failed.";
        /// <summary>
        /// Used only when a name search returns more than one item; it appends a note to the shared
        /// template.
        /// </summary>
        private static readonly string ErrorMultipleLookupValuesFound = ErrorAssigningValueToPropDef + " Duplicate values found.";
        /// <summary>
        /// {0} receives the value list ID and {1} its plural name when the list is a real object
        /// type and so cannot take a new plain item.
        /// </summary>
        private static readonly string ErrorCannotCreateNewObject = "Adding a new value list item for the value list '{0}' failed. Cannot create a new '{1}' object.";
        private static readonly string ErrorAddingNewItemToValueList = "Adding a new value list item for the value list '{0}' failed.";
        private static readonly string ErrorUnsupportedValueListItemMode = "Unsupported value list item mode '{0}'. Cannot handle values for the property ID {1}.";

        /// <summary>
        /// Chooses how each lookup part is matched: by name with an integer or display-ID fallback,
        /// by exact name, by name prefix or suffix, by internal ID only, or by display ID only.
        /// </summary>
        public enum ValueListItemMode { NameOrInternalId, NameOrDiplayId, FullName, InternalId, DisplayId, NameStarts, NameEnds };

        /// <summary>
        /// Reads the property definition's data type from the vault and dispatches to the matching
        /// converter. Data types without a case, such as FILETIME, leave the result null rather
        /// than throwing. Text is passed through unchanged; every other type is parsed and may
        /// throw FormatException.
        /// </summary>
        public static MFilesAPI.PropertyValue GetPropertyValue(MFilesAPI.Vault vault, string stringValue, int propDefId, ValueListItemMode mode, bool createNewValueListItems)
        {
            PropertyValue propValue = null;


            // The data type is fetched here, and ValueList fetches the definition again for lookup
            // types to get its value list.
            var dataType = vault.PropertyDefOperations.GetPropertyDef(propDefId).DataType;

            switch (dataType)
            {
                case MFDataType.MFDatatypeText:
                    propValue = Text(stringValue, propDefId);
                    break;
                case MFDataType.MFDatatypeMultiLineText:
                    propValue = MultiLineText(stringValue, propDefId);
                    break;
                case MFDataType.MFDatatypeDate:
                    propValue = Date(stringValue, propDefId);
                    break;
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    // An input without '|' gives a one-element array, and an empty string gives a
                    // single empty part that is still resolved.
                    string[] stringValues = stringValue.Split(SeparatorCharacters);
                    propValue = ValueList(vault, propDefId, stringValues, mode, createNewValueListItems);
                    break;
                case MFDataType.MFDatatypeBoolean:
                    propValue = Boolean(stringValue, propDefId);
                    break;
                case MFDataType.MFDatatypeFloating:
                    propValue = Float(stringValue, propDefId);
                    break;
                case MFDataType.MFDatatypeInteger:
                    propValue = Integer(stringValue, propDefId);
                    break;
                case MFDataType.MFDatatypeTime:
                    propValue = Time(stringValue, propDefId);
                    break;
                case MFDataType.MFDatatypeTimestamp:
                    propValue = Timestamp(stringValue, propDefId);
                    break;
            }

            return propValue;
        }

        /// <summary>
        /// A sign and surrounding spaces are accepted; "1,200" gives
        /// 1200 under the invariant culture.
        /// </summary>
        public static MFilesAPI.PropertyValue Integer(string stringValue, int propDefId)
        {
            int intValue;
            // No decimal point or exponent is allowed, so "1.5" or "1e3" fails, as does anything
            // beyond int range. Any failure becomes a FormatException carrying the value and
            // property ID.
            var intValueParsed = int.TryParse(stringValue, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out intValue);
            if (!intValueParsed)
            {
                throw new FormatException(String.Format(ErrorAssigningValueToPropDef, stringValue, propDefId));
            }

            var propValue = new PropertyValue
            {
                PropertyDef = propDefId
            };
            propValue.Value.SetValue(MFDataType.MFDatatypeInteger, intValue);

            return propValue;
        }

        public static MFilesAPI.PropertyValue Float(string stringValue, int propDefId)
        {
            double floatValue;
            // Under the invariant culture '.' is the decimal point and ',' a group separator, so
            // "1,234.5e2" parses to 123450, and "1,5" gives 15 rather than 1.5.
            var floatValueParsed = double.TryParse(
                stringValue,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out floatValue
            );

            if (!floatValueParsed)
            {
                throw new FormatException(String.Format(ErrorAssigningValueToPropDef, stringValue, propDefId));
            }

            var propValue = new PropertyValue
            {
                PropertyDef = propDefId
            };
            propValue.Value.SetValue(MFDataType.MFDatatypeFloating, floatValue);

            return propValue;
        }

        public static MFilesAPI.PropertyValue Boolean(string stringValue, int propDefId)
        {
            // The sets below already compare case-insensitively, so this step mostly changes the
            // value echoed in an error message. A null input fails here before any matching.
            stringValue = stringValue.ToLower();

            // Affirmative words in several languages; because of the comparer, "YES" and "Yes"
            // match as well.
            var trues = new HashSet<string>(new[]
            {
                "true",
                "yes",
                "kyllä",
                "oui",
                "ja",
                "sí", // spanish
                "sì" // italian
            }, StringComparer.OrdinalIgnoreCase);

            var falses = new HashSet<string>(new[]
            {
                "false",
                "no",
                "ei",
                "non",
                "nein",
                "nee",
                "nej",
            }, StringComparer.OrdinalIgnoreCase);

            bool boolValue;
            int intValue;
            // The word lists are checked before numbers, and only the integers 1 and 0 count. For
            // example, " 1" is true, while "2" or "1.0" falls through to the error.
            if (trues.Contains(stringValue) || (int.TryParse(stringValue, out intValue) && intValue == 1))
            {
                boolValue = true;
            }
            else if (falses.Contains(stringValue) || (int.TryParse(stringValue, out intValue) && intValue == 0))
            {
                boolValue = false;
            }
            else
            {
                throw new FormatException(String.Format(ErrorAssigningValueToPropDef, stringValue, propDefId));
            }

            var propValue = new PropertyValue
            {
                PropertyDef = propDefId
            };
            propValue.Value.SetValue(MFDataType.MFDatatypeBoolean, boolValue);

            return propValue;
        }

        /// <summary>
        /// Resolves trimmed parts to value list items through the helper for the given mode, then
        /// builds the property value with the definition's own data type. Each helper keeps input
        /// order and drops repeated IDs, so "5|5" in InternalId mode yields a single lookup.
        /// </summary>
        private static PropertyValue ValueList(Vault vault, int propDefId, string[] stringValues, ValueListItemMode mode, bool createNewValueListItems)
        {
            var propDef = vault.PropertyDefOperations.GetPropertyDef(propDefId);
            var valueListId = propDef.ValueList;
            ObjType valueList = vault.ValueListOperations.GetValueList(valueListId);
            // Creation is enabled only when the caller asks for it and the current session may add
            // items to this list; otherwise an unmatched name is an error.
            bool addNew = createNewValueListItems && valueList.IsAddingAllowedForUser(vault.SessionInfo);
            MFDataType dataType = propDef.DataType;

            for (int i = 0, count = stringValues.Length; i < count; i++)
            {
                // Outer spaces are removed first and quotes second, so ' "Red" ' becomes Red,
                // while spaces inside the quotes, as in '" Red "', are kept.
                stringValues[i] = stringValues[i].Trim().Trim(new[] { '"' });
            }

            List<MfListItem> ids;
            switch (mode)
            {
                case ValueListItemMode.NameOrInternalId:
                    ids = GetValueListItemsByNameOrInternalId(vault, propDefId, valueListId, stringValues, addNew);
                    break;
                case ValueListItemMode.NameOrDiplayId:
                    ids = GetValueListItemsByNameOrDisplayId(vault, propDefId, valueListId, stringValues, addNew);
                    break;
                case ValueListItemMode.FullName:
                case ValueListItemMode.NameStarts:
                case ValueListItemMode.NameEnds:
                    ids = GetValueListItemsByName(vault, propDefId, valueListId, stringValues, mode, addNew);
                    break;
                case ValueListItemMode.InternalId:
                    ids = GetValueListItemsByInternalId(vault, propDefId, valueListId, stringValues);
                    break;
                case ValueListItemMode.DisplayId:
                    ids = GetValueListItemsByDisplayId(vault, propDefId, valueListId, stringValues);
                    break;
                default:
                    // Every declared enum member has a case above, so this handles only an integer
                    // cast to ValueListItemMode outside those members.
                    throw new Exception(String.Format(ErrorUnsupportedValueListItemMode, mode, propDefId));
            }

            var propValue = new PropertyValue
            {
                PropertyDef = propDefId
            };



            Lookups idLookups = GetIdsAsLookups(ids);

            // A single resolved item is set as one Lookup, read at index 1 because these
            // collections start at 1. Any other count, zero included, is set as the whole Lookups
            // collection.
            if (idLookups.Count == 1)
            {
                propValue.Value.SetValue(dataType, idLookups[1]);
            }
            else
            {
                propValue.Value.SetValue(dataType, idLookups);
            }

            return propValue;
        }

        /// <summary>
        /// Resolves every part with the same search mode, so NameStarts applies the prefix match to
        /// each part on its own.
        /// </summary>
        private static List<MfListItem> GetValueListItemsByName(Vault vault, int propDefId, int valueListId, string[] stringValues, ValueListItemMode mode, bool addNew)
        {
            var ids = new List<MfListItem>();

            foreach (var stringValue in stringValues)
            {
                var mfListItem = SearchValueListItemsByName(vault, propDefId, valueListId, stringValue, mode, addNew);

                AddMfListItem(ids, mfListItem);
            }

            return ids;
        }

        /// <summary>
        /// A part that parses as an integer is treated only as an internal ID, never as a name. For
        /// example, "42" fetches item 42 and fails if it does not exist, while "Blue" goes to an
        /// exact name search that may create the item.
        /// </summary>
        private static List<MfListItem> GetValueListItemsByNameOrInternalId(Vault vault, int propDefId, int valueListId, string[] stringValues, bool addNew)
        {
            var ids = new List<MfListItem>();

            foreach (var stringValue in stringValues)
            {
                int intValue = -1;
                MfListItem mfListItem = null;
                if (int.TryParse(stringValue, out intValue))
                {
                    try
                    {
                        mfListItem = new MfListItem(vault.ValueListItemOperations.GetValueListItemByID(valueListId, intValue));
                    }
                    catch
                    {
                        // Any failure of the ID lookup is replaced by a FormatException naming the
                        // value; the vault's own error is not kept.
                        throw new FormatException(String.Format(ErrorAssigningValueToPropDef, stringValue, propDefId));
                    }
                }
                else
                {
                    mfListItem = SearchValueListItemsByName(vault, propDefId, valueListId, stringValue, ValueListItemMode.FullName, addNew);
                }

                AddMfListItem(ids, mfListItem);
            }

            return ids;
        }

        /// <summary>
        /// Each part is first tried as a display ID. If that throws or yields a negative ID, it
        /// falls back to an exact name search, which may create a new item when creation is
        /// allowed.
        /// </summary>
        private static List<MfListItem> GetValueListItemsByNameOrDisplayId(Vault vault, int propDefId, int valueListId, string[] stringValues, bool addNew)
        {
            var ids = new List<MfListItem>();

            foreach (var stringValue in stringValues)
            {
                MfListItem mfListItem = null;
                try
                {
                    mfListItem = new MfListItem(vault.ValueListItemOperations.GetValueListItemByDisplayID(valueListId, stringValue));
                }
                catch
                {
                    //doing nout
                }
                if (mfListItem == null || mfListItem.Id < 0)
                {
                    mfListItem = SearchValueListItemsByName(vault, propDefId, valueListId, stringValue, ValueListItemMode.FullName, addNew);
                }

                AddMfListItem(ids, mfListItem);
            }

            return ids;
        }

        /// <summary>
        /// Creates a list item named after the unmatched input, but only for plain value lists; a
        /// list that is a real object type makes it throw. Both steps log their error. The type
        /// check rethrows its exception unchanged, while a failed add is replaced by a
        /// FormatException carrying the value list ID.
        /// </summary>
        private static ValueListItem AddNewValueListItem(Vault vault, int valueListId, string newItemName)
        {
            try
            {
                ObjType valueList = vault.ValueListOperations.GetValueList(valueListId);
                // The FormatException thrown here is caught just below, logged and rethrown as it
                // is.
                if (valueList.RealObjectType)
                {
                    throw new FormatException(String.Format(ErrorCannotCreateNewObject, valueListId, valueList.NamePlural));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw;
            }

            try
            {
                // Only the name is set. The item returned by the vault is what the caller wraps,
                // so its ID comes from the vault.
                var item = new ValueListItem
                {
                    Name = newItemName
                };
                return vault.ValueListItemOperations.AddValueListItem(valueListId, item);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw new FormatException(String.Format(ErrorAddingNewItemToValueList, valueListId));
            }
        }

        /// <summary>
        /// Each part must convert to an int and exist in the list. The first failure stops the loop
        /// and throws, so no partial result is returned. The whole lookup is timed for the trace
        /// log.
        /// </summary>
        private static List<MfListItem> GetValueListItemsByInternalId(Vault vault, int propDefId, int valueListId, string[] stringValues)
        {
            var ids = new List<MfListItem>();
            Stopwatch timer = Stopwatch.StartNew();
            logger.Trace($"Getting value list items...");

            foreach (var stringValue in stringValues)
            {
                try
                {
                    var intId = Convert.ToInt32(stringValue);
                    var mfListItem = new MfListItem(vault.ValueListItemOperations.GetValueListItemByID(valueListId, intId));

                    AddMfListItem(ids, mfListItem);
                }
                catch
                {
                    throw new FormatException(String.Format(ErrorAssigningValueToPropDef, stringValue, propDefId));
                }
            }

            timer.Stop();
            logger.Trace($"Retrieving value list items took {timer.ElapsedMilliseconds}ms.");

            return ids;
        }
        /// <summary>
        /// Works like the internal-ID variant but matches by display ID with no name fallback, so
        /// an unknown display ID fails.
        /// </summary>
        private static List<MfListItem> GetValueListItemsByDisplayId(Vault vault, int propDefId, int valueListId, string[] stringValues)
        {
            var ids = new List<MfListItem>();
            Stopwatch timer = Stopwatch.StartNew();
            logger.Trace($"Getting value list items...");

            foreach (var stringValue in stringValues)
            {
                try
                {
                    var mfListItem = new MfListItem(vault.ValueListItemOperations.GetValueListItemByDisplayID(valueListId, stringValue));

                    AddMfListItem(ids, mfListItem);
                }
                catch
                {
                    throw new FormatException(String.Format(ErrorAssigningValueToPropDef, stringValue, propDefId));
                }
            }

            timer.Stop();
            logger.Trace($"Retrieving value list items took {timer.ElapsedMilliseconds}ms.");

            return ids;
        }

        /// <summary>
        /// Keeps only the ID and name of a vault item, which is enough for removing repeats and for
        /// building Lookup entries.
        /// </summary>
        private class MfListItem
        {
            public int Id { get; private set; }
            public string Name { get; private set; }

            public MfListItem(MFilesAPI.ValueListItem vli)
            {
                Id = vli.ID;
                Name = vli.Name;
            }
        }

        /// <summary>
        /// Appends the item unless one with the same ID is already present, so the first occurrence
        /// wins and input order is kept.
        /// </summary>
        private static void AddMfListItem(List<MfListItem> mfListItems, MfListItem mfListItem)
        {
            foreach (var item in mfListItems)
            {
                if (item.Id == mfListItem.Id)
                {
                    return;
                }
            }

            mfListItems.Add(mfListItem);
        }

        /// <summary>
        /// Appends one Lookup per item at the end of the collection, with the item's name as the
        /// display value.
        /// </summary>
        private static Lookups GetIdsAsLookups(List<MfListItem> ids)
        {
            var lookups = new Lookups();
            foreach (var item in ids)
            {
                lookups.Add(-1, new Lookup()
                {
                    Item = item.Id,
                    DisplayValue = item.Name,
                    Version = -1
                });
            }
            return lookups;
        }

        private static PropertyValue Text(string stringValue, int propDefId)
        {
            return SimpleDatatype(stringValue, propDefId, MFDataType.MFDatatypeText);
        }

        private static PropertyValue MultiLineText(string stringValue, int propDefId)
        {
            return SimpleDatatype(stringValue, propDefId, MFDataType.MFDatatypeMultiLineText);
        }

        private static PropertyValue Time(string stringValue, int propDefId)
        {
            return Times(stringValue, propDefId, MFDataType.MFDatatypeTime);
        }
        private static PropertyValue Timestamp(string stringValue, int propDefId)
        {
            return Times(stringValue, propDefId, MFDataType.MFDatatypeTimestamp);
        }

        private static PropertyValue Date(string stringValue, int propDefId)
        {
            return Times(stringValue, propDefId, MFDataType.MFDatatypeDate);
        }

        /// <summary>
        /// Text and multi-line text are stored as given, with no parsing. Any failure from SetValue
        /// is reported as a FormatException with the value and property ID.
        /// </summary>
        private static PropertyValue SimpleDatatype(string stringValue, int propDefId, MFDataType datatype)
        {
            try
            {
                var propValue = new PropertyValue
                {
                    PropertyDef = propDefId
                };
                propValue.Value.SetValue(datatype, stringValue);
                return propValue;
            }
            catch
            {
                throw new FormatException(String.Format(ErrorAssigningValueToPropDef, stringValue, propDefId));
            }
        }
        /// <summary>
        /// Parsed with invariant culture. Only timestamps are shifted by the local offset at that date;
        /// dates and times are kept as parsed.
        /// </summary>
        private static PropertyValue Times(string stringValue, int propDefId, MFDataType datatype)
        {
            DateTime dateTimeValue;
            // With DateTimeStyles.None, a string without an offset is kept as written, while one
            // with an offset or a trailing Z is converted to local time. As a result, the
            // timestamp shift below still lands on UTC.
            var dateTimeValueParsed = DateTime.TryParse(stringValue, System.Globalization.DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out dateTimeValue);

            if (!dateTimeValueParsed)
            {
                throw new FormatException(String.Format(ErrorAssigningValueToPropDef, stringValue, propDefId));
            }

            // UTC time is stored, so apply the local offset if a timestamp was given (not just a date)
            if (datatype == MFDataType.MFDatatypeTimestamp)
            {
                // The offset is taken at the parsed date, so daylight-saving changes are
                // respected. At UTC+2, "2020-01-01 12:00" is stored as 10:00.
                dateTimeValue = dateTimeValue.Subtract(TimeZoneInfo.Local.GetUtcOffset(dateTimeValue));
            }

            var propValue = new PropertyValue
            {
                PropertyDef = propDefId
            };
            propValue.Value.SetValue(datatype, dateTimeValue);

            return propValue;
        }

        /// <summary>
        /// Searches the list for a non-deleted item whose name equals, starts with or ends with the
        /// value, depending on the mode. Every mode other than NameStarts and NameEnds uses
        /// equality.
        /// </summary>
        private static MfListItem SearchValueListItemsByName(Vault vault, int propDefId, int valueListId, string stringValue, ValueListItemMode mode, bool addNew)
        {
            var conditions = new SearchConditions();
            var condition = new SearchCondition();
            switch (mode)
            {
                case ValueListItemMode.NameStarts:
                    condition.ConditionType = MFConditionType.MFConditionTypeStartsWith;
                    break;
                case ValueListItemMode.NameEnds:
                    condition.ConditionType = MFConditionType.MFConditionTypeEndsWith;
                    break;
                default:
                    condition.ConditionType = MFConditionType.MFConditionTypeEqual;
                    break;
            }
            condition.Expression.SetValueListItemExpression(MFValueListItemPropertyDef.MFValueListItemPropertyDefName, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            condition.TypedValue.SetValue(MFDataType.MFDatatypeText, stringValue);
            conditions.Add(-1, condition);
            conditions.Add(-1, GetNotDeletedCondition());

            ValueListItemSearchResults searchResults = vault.ValueListItemOperations.SearchForValueListItems(valueListId, conditions);

            MfListItem mfListItem;
            // Exactly one match is required. No match creates an item if allowed, one match is
            // used, and two or more always throw, even when creation is allowed. For example,
            // NameStarts with "Ab" matching "Abc" and "Abd" throws the duplicate error.
            if (searchResults.Count == 0 && addNew)
            {
                mfListItem = new MfListItem(AddNewValueListItem(vault, valueListId, stringValue));
            }
            else if (searchResults.Count == 1)
            {
                mfListItem = new MfListItem(searchResults[1]);
            }
            else
            {
                if (searchResults.Count > 1)
                {
                    throw new FormatException(String.Format(ErrorMultipleLookupValuesFound, stringValue, propDefId));
                }
                else
                {
                    throw new FormatException(String.Format(ErrorAssigningValueToPropDef, stringValue, propDefId));
                }
            }
            return mfListItem;
        }

        /// <summary>
        /// Added to every name search so that items marked deleted are never matched; a name held
        /// only by deleted items counts as not found.
        /// </summary>
        private static SearchCondition GetNotDeletedCondition()
        {
            var condition = new SearchCondition();
            condition.ConditionType = MFConditionType.MFConditionTypeEqual;
            condition.Expression.SetValueListItemExpression(MFValueListItemPropertyDef.MFValueListItemPropertyDefDeleted, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            condition.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
            return condition;
        }
    }
}
