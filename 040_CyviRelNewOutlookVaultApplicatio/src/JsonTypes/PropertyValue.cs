using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MFilesAPI;

namespace CyviRel.NewOutlook.VaultApplication.JsonTypes
{
    /// <summary>
    /// A property value as the Outlook add-in sends it in JSON.
    /// </summary>
    public class PropertyValue
    {
        public int PropertyDef { get; set; }

        public TypedValue Value { get; set; }
    }

    /// <summary>
    /// A typed value as the Outlook add-in sends it in JSON.
    /// </summary>
    public class TypedValue
    {
        public MFDataType DataType { get; set; }

        public object Value { get; set; }

        public Lookup Lookup { get; set; }

        public List<Lookup> Lookups { get; set; }

        public bool IsNull => Value == null && Lookup == null && (Lookups == null || Lookups.Count == 0);

        /// <summary>
        /// Converts the value to the host API's typed value.
        /// </summary>
        public MFilesAPI.TypedValue ToMFilesType()
        {
            var typedValue = new MFilesAPI.TypedValue();
            switch (DataType)
            {
                case MFDataType.MFDatatypeLookup:
                    typedValue.SetValue(DataType, Lookup?.Item ?? (Value == null ? (object)null : Plain(Value)));
                    break;
                case MFDataType.MFDatatypeMultiSelectLookup:
                    typedValue.SetValue(DataType, (Lookups ?? new List<Lookup>()).Select(l => (object)l.Item).ToArray());
                    break;
                default:
                    typedValue.SetValue(DataType, Value == null ? null : Plain(Value));
                    break;
            }
            return typedValue;
        }

        private static object Plain(object value)
        {
            if (!(value is JsonElement element))
                return value;
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                case JsonValueKind.Number:
                    return element.TryGetInt32(out var i) ? (object)i : element.GetDouble();
                case JsonValueKind.Null:
                    return null;
                default:
                    return element.GetRawText();
            }
        }
    }

    /// <summary>
    /// A lookup to a value list item or an object.
    /// </summary>
    public class Lookup
    {
        public int Item { get; set; }

        public int Version { get; set; } = -1;
    }
}
