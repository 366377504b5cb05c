using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace SolviVio.Configuration
{
    /// <summary>
    /// A JSON.NET converter option that allows the values of enum flags to be serialized as an object with boolean values,
    /// for example { "EditableByUser": true, "SearchableByUser": false, "ViewableByUser": true } for a flags enum with
    /// properties matching those names.
    /// </summary>
    public class JsonConfFlagConverter : JsonConverter
    {
        /// <summary>
        /// Whether or not this converter supports objectType as specified.
        /// </summary>
        /// <param name="objectType">Must be an enum with Flags specified as an attribute.</param>
        /// <returns>True if serializable with this converter, false otherwise.</returns>
        public override bool CanConvert(Type objectType)
        {
            // Must be an enum with Flags specified
            if (!objectType.IsEnum) return false;

            // Only a FlagsAttribute declared directly on the enum counts (inherit false).
            var flagsAttr = objectType.GetCustomAttributes(typeof(FlagsAttribute), false);
            return ((flagsAttr != null) && (flagsAttr.Length > 0));
        }

        /// <summary>
        /// Decodes an object representing flags with boolean values.
        /// </summary>
        /// <param name="reader">JSON.NET reader interface.</param>
        /// <param name="objectType">The type to write to. If null/can't convert, existing value will be returned.</param>
        /// <param name="existingValue">The existing value to include in flags conversion.</param>
        /// <returns>Enum deserialized from the JSON or the existingValue.</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Unwraps Nullable so enum lookups work for nullable flag members.
            objectType = Nullable.GetUnderlyingType(objectType) ?? objectType;
            // If object is null, then default to existing value
            if((reader.TokenType == JsonToken.Null) || (reader.TokenType == JsonToken.Undefined))
            {
                // A null token keeps the current member value instead of clearing it.
                return existingValue;
            }
            // If value is integer, then convert directly to enum
            if(reader.TokenType == JsonToken.Integer)
            {
                // Integers map directly, so numeric JSON overrides all bits including ones not
                // named in the enum.
                return Enum.ToObject(objectType, reader.Value);
            }
            // Otherwise, value is object--load and continue
            else if (reader.TokenType == JsonToken.StartObject)
            {
                // Load and convert
                JObject jsonObj = JObject.Load(reader);
                // Starts from the existing value so flags missing from the JSON object keep their
                // current bits; without an existing value it starts from no flags set.
                var intValue = this.ConvertFlagObject(objectType, jsonObj, (existingValue == null) ? 0 : Convert.ToInt32(existingValue));
                return Enum.ToObject(objectType, intValue);
            }
            // Invalid json token
            else
            {
                throw new Exception("Invalid json token.");
            }
        }

        /// <summary>
        /// Encodes an object representing flags with boolean values.
        /// </summary>
        /// <param name="writer">JSON.NET writer interface.</param>
        /// <param name="value">Value to convert, must have GetType().</param>
        /// <param name="serializer">JSON.NET serializer.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The value is converted to int, so enums of other underlying types work while their
            // values fit in an int.
            var obj = this.ConvertFlags(value.GetType(), Convert.ToInt32(value));
            obj.WriteTo(writer);
        }

        /// <summary>
        /// Converts an enum flag integer into a JObject.
        /// </summary>
        /// <param name="flagType">Type of flags to convert.</param>
        /// <param name="flags">Value of flags.</param>
        /// <returns>A JObject containing boolean values for each enum flag value.</returns>
        public JObject ConvertFlags(Type flagType, int flags)
        {
            JObject outObj = new JObject();

            // Iterate over all flag names
            var names = Enum.GetNames(flagType);
            foreach (string name in names)
            {
                // Zero-valued members cannot be tested with a mask, so they never appear in the
                // output.
                var value = Convert.ToInt32(Enum.Parse(flagType, name));
                // Skip flags with value of NONE (0)
                if (value == 0) continue;

                // Convert and set in JObject
                var propertyName = this.GetFlagPropertyName(flagType, name);
                // A combined member such as All = A|B shows true only when all of its bits are set,
                // e.g. flags 1 with All=3 gives All false.
                var flagValue = ((flags & value) == value);
                outObj[propertyName] = new JValue(flagValue);
            }

            return outObj;
        }


        /// <summary>
        /// Converts a JObject containing enum flags back into an integer.
        /// </summary>
        /// <param name="flagType">Type of flags enum represented by this object.</param>
        /// <param name="flagObj">JObject containing boolean flags value from JSON.</param>
        /// <param name="initialValue">An initial enum value to combine with existing flags.</param>
        /// <returns></returns>
        public int ConvertFlagObject(Type flagType, JObject flagObj, int initialValue = 0)
        {
            int outValue = initialValue;

            // Iterate over all flag names
            var names = Enum.GetNames(flagType);
            // Names are applied in enum declaration order, so for overlapping members a later
            // combined member can overwrite bits set by an earlier one.
            foreach (string name in names)
            {
                // Skip over any properties of obj that don't come from this enum
                var propertyName = this.GetFlagPropertyName(flagType, name);
                var jsonValue = flagObj[propertyName];
                // Missing and non-boolean entries leave the bits unchanged rather than failing.
                if ((jsonValue == null) || (jsonValue.Type != JTokenType.Boolean)) continue;

                // Convert and set in JObject
                var flagValue = Convert.ToInt32(Enum.Parse(flagType, name));
                // If true, set bit; otherwise, clear bit
                if (jsonValue.Value<bool>())
                {
                    outValue |= flagValue;
                }
                else if ((outValue & flagValue) == flagValue)
                {
                    // False on a combined member clears its bits only when all of them are set,
                    // e.g. 7 with false for a member of value 3 gives 4, while 1 stays 1.
                    outValue &= ~flagValue;
                }
            }

            return outValue;
        }


        /// <summary>
        /// Converts a JObject containing enum flags back into an enum value.
        /// </summary>
        /// <typeparam name="TFlags">The enum to cast the integer flags into.</typeparam>
        /// <param name="flagObj">Json Object containing the data from the flags.</param>
        /// <param name="initialValue">An initial value for the enum.</param>
        /// <returns>The enum again.</returns>
        public TFlags ConvertFlagObject<TFlags>(JObject flagObj, int initialValue = 0)
        {
            var intValue = this.ConvertFlagObject(typeof(TFlags), flagObj, initialValue);
            return (TFlags)Enum.ToObject(typeof(TFlags), intValue);
        }


        /// <summary>
        /// Retrieves a property name for a given flag name. If the flag has a DataMember attribute,
        /// this conversion uses that attribute to parse from a serializable field name into an e
        /// numeration field name.
        /// </summary>
        /// <param name="enumType">The type of the enumeration; used to look up the field for the flag.</param>
        /// <param name="flagName">The name of the flag to look up.</param>
        /// <returns>The name of the DataMember attribute if available, the flag name itself otherwise.</returns>
        public string GetFlagPropertyName(Type enumType, string flagName)
        {
            // Check for a datamember attribute
            DataMemberAttribute dataMemberAttr = enumType.GetMember(flagName)[0].GetCustomAttribute<DataMemberAttribute>();
            // A DataMember name on the enum field renames its JSON key; blank names fall back to
            // the field name.
            if ((dataMemberAttr != null) && (!String.IsNullOrWhiteSpace(dataMemberAttr.Name)))
            {
                return dataMemberAttr.Name;
            }
            else
            {
                return flagName;
            }
        }
    }
}
