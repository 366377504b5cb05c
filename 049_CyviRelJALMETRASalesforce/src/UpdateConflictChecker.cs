/*
 * Detects whether a modified record's column values differ from previously stored ones. The record
 * is first turned into ColumnValues by position: the k-th entry of values is paired with the
 * record's value at ordinal k, counting from 1. The rebuilt list is then joined with the previous
 * values by column name, and the search stops at the first pair whose values compare unequal. The
 * value comparison treats null and empty strings alike, normalizes line breaks, widens int to
 * double and parses text as bool before it falls back to Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.ExternalObjectTypes;

namespace CyviRel.JALMETRA.Salesforce
{
    class UpdateConflictChecker
    {
        /// <summary>
        /// Compares the different columnValues
        /// Returns true when the column values read from the modified SF object (newSFObject)
        /// differ from the previously stored values (given as previousValues).
        /// </summary>
        public static bool CheckUpdateConflicts(DataItem newSFObject, IList<ColumnValue> values, IList<ColumnValue> previousValues)
        {
            // Only the names and types of values are used here; the actual new values come from
            // newSFObject.
            var newSFProperties = ParseSFObjectToColumnValues(newSFObject, values);
            if (!CompareProperties(previousValues, newSFProperties))
            {
                return true;
            }

            return false;
        }

        private static List<ColumnValue> ParseSFObjectToColumnValues(DataItem sfObject, IList<ColumnValue> values)
        {
            // Ordinals start at 1, so the first column in values reads record position 1.
            int ordinal = 1;
            var propertyList = new List<ColumnValue>();
            foreach (var currentColumn in values)
            {
                var currentProperty = new ColumnValue()
                {
                    Definition = new ColumnDefinition()
                    {
                        Name = currentColumn.Definition.Name,
                        Type = currentColumn.Definition.Type,
                        Ordinal = ordinal
                    },
                    Value = sfObject.GetValue(ordinal)
                };
                propertyList.Add(currentProperty);
                ordinal += 1;
            }
            return propertyList;
		}
        private static bool CompareProperties(IEnumerable<ColumnValue> leftGroup, IEnumerable<ColumnValue> rightGroup)
        {
            // The new values are the outer side, so a column that exists only in previousValues is
            // never checked.
            var propCompareResult = (from outerProperty in rightGroup
                                     join innerProperty in leftGroup on outerProperty.Definition.Name equals innerProperty.Definition.Name into innerGroupCanBeEmpty
                                     select new { Outer = outerProperty, InnerGroup = innerGroupCanBeEmpty }
                                   into pair where (!CompareProperties(pair.Outer, pair.InnerGroup)) select pair).Cast<object>().FirstOrDefault();

            // A null result means no pair produced a mismatch.
            return propCompareResult == null;
        }



        private static bool CompareProperties(ColumnValue left, IEnumerable<ColumnValue> rightGroup)
        {
            ColumnValue rightPropertyValue = rightGroup.FirstOrDefault();
            // An empty group means a new column has no previous column with the same name, and
            // this throws instead of reporting a conflict.
            if (left == null || rightPropertyValue == null)
            {
                throw new ApplicationException(Resources.UnexpectedNull);
            }
            return ComparePropertyValues(left.Value, rightPropertyValue.Value);
        }

        private static bool ComparePropertyValues(object leftValue, object rightValue)
        {
            if (leftValue == null && rightValue == null) return true;

            // Here the left value is the new record value and the right value is the stored one.
            // For example, a new 5.0 against a stored 5 converts to 5.0 and counts as equal.
            if (leftValue is double && rightValue is int)
            {
                return Convert.ToDouble(rightValue).Equals(leftValue);
            }
            else if (leftValue == null || leftValue is string)
            {
                if (rightValue == null || rightValue is string)
                {
                    if (String.IsNullOrEmpty((string)leftValue) && String.IsNullOrEmpty((string)rightValue))
                    {
                        return true;
                    }
                    else if (!String.IsNullOrEmpty((string)leftValue))
                    {
                        // Collapsing \r\n to \n first and then expanding keeps existing pairs from
                        // doubling, so "a\nb" and "a\r\nb" both become "a\r\nb".
                        leftValue= ((string)leftValue).Replace("\r\n", "\n").Replace("\n", "\r\n");
                    }
                }
            }
            if (rightValue is bool && leftValue is string)
            {
                // A new value of "True" matches a stored true; bool.Parse throws on text that is
                // not a boolean.
                return bool.Parse((string)leftValue).Equals((bool)rightValue);
            }

            // By this point a null on only one side means the values differ.
            if ((leftValue == null && rightValue != null) || (leftValue != null && rightValue == null))
            {
                return false;
            }

            return leftValue.Equals(rightValue);
        }
    }
}
