using System;
using Newtonsoft.Json;

namespace SolviVio.Configuration
{
    /// <summary>
    /// A <see cref="JsonConverter"/> that serializes the <see cref="MFIdentifier"/> descendants correctly.
    /// </summary>
    public class MFIdentifierJsonConverter : JsonConverter
    {
        /// <summary>
        /// Determines whether this instance can convert the specified object type.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <returns>
        ///   <c>true</c> if this instance can convert the specified object type; otherwise, <c>false</c>.
        /// </returns>
        public override bool CanConvert(Type objectType)
        {
            // Matches the exact type only, so descendants of MFIdentifier are not picked up by
            // this check even though the summary mentions them.
            return objectType == typeof(MFIdentifier);
        }

        /// <summary>
        /// Writes the JSON representation of the object.
        /// </summary>
        /// <param name="writer">The <see cref="JsonWriter" /> to write to.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The calling serializer.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            MFIdentifier mfID = value as MFIdentifier;
            // An identifier set by ID is written as a JSON number and otherwise as its alias
            // string, so the same field can hold either form in the output.
            if (mfID.SetAsID())
                writer.WriteValue(mfID.ID);
            else
                writer.WriteValue(mfID.Alias);
        }

        /// <summary>
        /// Reads the JSON representation of the object.
        /// </summary>
        /// <param name="reader">The <see cref="JsonReader" /> to read from.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">The calling serializer.</param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Any other requested type reads as null instead of throwing.
            if (!CanConvert(objectType)) return null;

            MFIdentifier mfID = null;
            // Only string and integer tokens produce an identifier; null, objects, arrays and
            // floats leave the result null and the reader is not advanced past them.
            if (reader.TokenType == Newtonsoft.Json.JsonToken.String
                || reader.TokenType == Newtonsoft.Json.JsonToken.Integer)
                mfID = new MFIdentifier(reader.Value);

            return mfID;
        }
    }
}
