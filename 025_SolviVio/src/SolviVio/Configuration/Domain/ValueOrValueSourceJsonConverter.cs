using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace SolviVio.Configuration.Domain
{
    /// <summary>
    /// Handles JSON conversion of <see cref="ValueOrValueSource{TValueType}"/> class.
    /// </summary>
    public class ValueOrValueSourceJsonConverter
        : JsonConverter
    {
        /// <summary>
        /// Gets a value indicating whether this <see cref="T:Newtonsoft.Json.JsonConverter" /> can read JSON.
        /// </summary>
        /// <value><c>true</c> if this <see cref="T:Newtonsoft.Json.JsonConverter" /> can read JSON; otherwise, <c>false</c>.</value>
        public override bool CanRead => true;

        /// <summary>
        /// Gets a value indicating whether this <see cref="T:Newtonsoft.Json.JsonConverter" /> can write JSON.
        /// </summary>
        /// <value><c>true</c> if this <see cref="T:Newtonsoft.Json.JsonConverter" /> can write JSON; otherwise, <c>false</c>.</value>
        public override bool CanWrite => true;

        /// <summary>
        /// Determines whether this instance can convert the specified object type.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <returns><c>true</c> if this instance can convert the specified object type; otherwise, <c>false</c>.</returns>
        public override bool CanConvert(Type objectType)
        {
            // Walks the base type chain, so subclasses such as SchemaOrSource are accepted, not
            // only closed ValueOrValueSource types.
            return TryFindGenericTypeImplementation(objectType, typeof(ValueOrValueSource<>), out var _);
        }

        /// <summary>
        /// Writes the JSON.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The serializer.</param>
        /// <exception cref="System.Exception"></exception>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            var ves = (IValueOrValueSource)value;
            if (ves.HasSource)
            {
                // A source, when present, wins over any value; only one of the two is ever
                // written, so JSON holds either a source object or a plain value.
                serializer.Serialize(writer, ves.Source);
            }
            else
            {
                serializer.Serialize(writer, ves.Value);
            }
        }

        /// <summary>
        /// Reads the JSON into the specified value.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value.</param>
        /// <param name="serializer">The serializer.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception"></exception>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Null or undefined yields a null reference, not an empty instance, so callers must
            // allow HasSource and HasValue to be unreachable.
            if (reader.TokenType == JsonToken.Null || reader.TokenType == JsonToken.Undefined)
            {
                return null;
            }

            // Only objects and arrays are accepted; a bare string, number or boolean value throws
            // even if TValueType could hold it.
            if (reader.TokenType != JsonToken.StartObject && reader.TokenType != JsonToken.StartArray)
            {
                throw new Exception(string.Format("Unexpected Json Token {0}", reader.TokenType));
            }

            var genDef = typeof(ValueOrValueSource<>);
            if (!TryFindGenericTypeImplementation(objectType, genDef, out var vvsType))
            {
                throw new Exception(string.Format("Type {0} does not derive from {1}", objectType, genDef));
            }

            // Needs a public parameterless constructor on objectType; the instance is the concrete
            // requested type, not the generic base.
            var output = (IValueOrValueSource)Activator.CreateInstance(objectType);
            // The generic argument of the ValueOrValueSource base found above, e.g.
            // JsonEditor.Schema for SchemaOrSource.
            var schemaType = vvsType.GetGenericArguments().First();

            // Arrays can never be a source definition, so they are always read as the value.
            if (reader.TokenType == JsonToken.StartArray)
            {
                var value = serializer.Deserialize(reader, schemaType);
                output.Value = value;
                return output;
            }
            else
            {
                var obj = JObject.Load(reader);
                // The presence of a non-null "sourceType" property is the only marker that an
                // object is a source; a value type with its own "sourceType" property would be
                // misread as a source.
                if(obj.Value<string>("sourceType") != null)
                {
                    output.Source = obj.ToObject<SourceDefinition>(serializer);
                }
                else
                {
                    var value = obj.ToObject(schemaType, serializer);
                    output.Value = value;
                }

                return output;
            }
        }

        /// <summary>
        /// Tries the find generic type implementation.
        /// </summary>
        /// <param name="typeToCheck">The type to check.</param>
        /// <param name="genericDefType">Type of the generic definition.</param>
        /// <param name="implementedType">Type of the implemented.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">Must be a generic type definition. - genericDefType</exception>
        private bool TryFindGenericTypeImplementation(Type typeToCheck, Type genericDefType, out Type implementedType)
        {
            // Guards against a closed generic being passed, which would never match
            // GetGenericTypeDefinition and silently return false.
            if (!genericDefType.IsGenericTypeDefinition)
            {
                throw new ArgumentException("Must be a generic type definition.", "genericDefType");
            }

            implementedType = null;
            // Only base classes are searched, not interfaces; ValueOrValueSource is a class, so
            // that is enough.
            for (var cur = typeToCheck; cur != null; cur = cur.BaseType)
            {
                if (cur.IsGenericType && cur.GetGenericTypeDefinition() == genericDefType)
                {
                    implementedType = cur;
                    return true;
                }
            }
            return false;
        }
    }
}
