/*
 * Converts a model property value into the gRPC TypedValueUnion, setting one field chosen by the
 * PropertyDataType. Most cases call value.ToString() and parse the text, so the value may arrive
 * either as a string or as an already typed object. The Boolean and multiline cases cast instead,
 * so other runtime types throw InvalidCastException. A null value throws in every case that calls
 * ToString, and text that cannot be parsed raises FormatException.
 */
using System;
using CyviRel.Grpc;
using CyviRel.ServerBackends.Common.Model;
using Google.Protobuf.WellKnownTypes;
using System.Globalization;

namespace CyviRel.ServerBackends.Common.Utils
{
    using PropertyDataType = CyviRel.ServerBackends.Common.Model.PropertyDataType;

    /// <summary>
    /// Class with relevant extension methods for TypedValueUnion type.
    /// </summary>
    public static class TypedValueUnionExtensions
    {
        /// <summary>
        /// Converts a value to grpc representaton
        /// </summary>
        /// <param name="type">Type of the value</param>
        /// <param name="value">Value to convert</param>
        /// <returns>TypedValueUnion representing the given value</returns>
        public static TypedValueUnion GetTypedValueUnion(this PropertyDataType type, object value)
        {
            var valueUnion = new TypedValueUnion();

            switch (type)
            {
                case PropertyDataType.Text:
                    valueUnion.Text = value.ToString();
                    break;
                case PropertyDataType.Integer:
                    // Parsing follows the current culture's number format, unlike the Date case,
                    // which uses the invariant culture.
                    valueUnion.Integer = int.Parse(value.ToString());
                    break;
                case PropertyDataType.Floating:
                    // The result is single precision, so values needing double precision lose
                    // digits.
                    valueUnion.RealNumber = float.Parse(value.ToString());
                    break;
                // The text must be exactly a four-digit year, two-digit month and two-digit day
                // joined by hyphens, with nothing else.
                case PropertyDataType.Date:
                    // We cannot call Timestamp.FromDateTime directly because it would reject the fresh
                    // DateTime since its Kind is unspecified. We need to manually set the kind to UTC.
                    var date = DateTime.ParseExact(value.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
                    valueUnion.Date = Timestamp.FromDateTime(DateTime.SpecifyKind(date, DateTimeKind.Utc));
                    break;
                case PropertyDataType.Time:
                    // The parsed clock value is relabelled as UTC rather than converted, so a
                    // local time keeps its digits.
                    valueUnion.Time = Timestamp.FromDateTime(DateTime.SpecifyKind(DateTime.Parse(value.ToString()), DateTimeKind.Utc));
                    break;
                case PropertyDataType.Timestamp:
                    valueUnion.Timestamp = Timestamp.FromDateTime(DateTime.SpecifyKind(DateTime.Parse(value.ToString()), DateTimeKind.Utc));
                    break;
                case PropertyDataType.Boolean:
                    // Unboxing cast: the value must be an actual bool, and a string such as "true"
                    // throws.
                    valueUnion.Boolean = (bool)value;
                    break;
                case PropertyDataType.Lookup:
                    // Only the item's name is filled from the text; no item ID is set.
                    valueUnion.Lookup = new CyviRel.Grpc.Lookup { ValueListItemInfo = new ItemInfo { Name = value.ToString() } };
                    break;
                case PropertyDataType.MultiSelectLookup:
                    valueUnion.MultiSelectLookup = new MultiSelectLookup();
                    // The whole value becomes a single entry; it is never split into several
                    // items.
                    valueUnion.MultiSelectLookup.Values.Add(new CyviRel.Grpc.Lookup { ValueListItemInfo = new ItemInfo { Name = value.ToString() } });
                    break;
                case PropertyDataType.MultiLineText:
                case PropertyDataType.DONOTUSE:
                    // Casting lets a null value through as null, unlike the ToString cases above.
                    valueUnion.MultiLineText = (string)value;
                    break;
                default:
                    // Any type not listed above, such as an undefined enum value, ends here.
                    throw new ArgumentException($"{value} is an invalid value.");
            }

            return valueUnion;
        }
    }
}
