/*
 * Lets Newtonsoft.Json read and write protobuf messages of type T, using proto field names and a
 * seconds/nanos object for Timestamp fields. On write, the protobuf JsonFormatter renders the
 * message, the text is reparsed into a JToken, ConvertTimestamps rewrites it, and the result is
 * emitted raw. On read, the incoming object is rewritten the other way and handed to the protobuf
 * parser. ConvertTimestamps walks the JSON alongside the message's field descriptors and recurses
 * into nested message fields.
 */
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;
using CyviRel.ServerBackends.Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Type = System.Type;

namespace CyviRel.Aino.Model.Grpc
{
    public class GrpcConverter<T> : JsonConverter where T : IMessage<T>, new()
    {
        private readonly MessageParser<T> parser = new MessageParser<T>(() => new T());
        /// <summary>
        /// Settings(true) also writes fields that hold default values. Enums are written as numbers
        /// and names stay snake_case proto names, which ConvertTimestamps matches descriptors
        /// against.
        /// </summary>
        private readonly JsonFormatter jsonFormatter = new JsonFormatter(new JsonFormatter.Settings(true).WithFormatEnumsAsIntegers(true).WithPreserveProtoFieldNames(true));
        /// <summary>
        /// Computed once, from a throwaway instance, and covers top-level fields only; nested
        /// messages get their own field lists during recursion.
        /// </summary>
        private readonly IList<FieldDescriptor> descriptors = new T().Descriptor.Fields.InDeclarationOrder();

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(T);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            // Anything other than a JSON object, a JSON null included, deserializes to null
            // without reaching the parser.
            if (token == null || !(token is JObject))
            {
                return null;
            }
            var json = ConvertTimestamps(token, descriptors, Direction.Read).ToString();
            return parser.ParseJson(json);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // JToken.Parse with default settings turns the formatter's timestamp strings into Date
            // tokens, which is why the write branch handles JTokenType.Date.
            string json = ConvertTimestamps(JToken.Parse(jsonFormatter.Format((IMessage)value)), descriptors, Direction.Write).ToString(Formatting.None);
            writer.WriteRawValue(json);
        }

        /// <summary>
        /// Mutates the token in place and returns it. Only JObject tokens are processed, so arrays
        /// from repeated fields, and any messages inside them, come back unchanged.
        /// </summary>
        private static JToken ConvertTimestamps(JToken token, IList<FieldDescriptor> descriptors, Direction direction)
        {
            if (token is JObject)
            {
                List<JProperty> removed = new List<JProperty>();
                foreach (var prop in ((JObject)token).Properties())
                {
                    // Matches on proto field name only, so a property spelled with a field's
                    // camelCase JSON name counts as unknown.
                    var inner = descriptors.FirstOrDefault((x) => x.Name == prop.Name);
                    if (inner == null)
                    {
                        // Unknown properties are dropped, so the protobuf parser never sees them.
                        removed.Add(prop);
                    }
                    else if (inner.FieldType == FieldType.Message)
                    {
                        // On read, only object-shaped values are converted; a timestamp that
                        // arrives as a string passes through to the parser.
                        if (inner.MessageType == Timestamp.Descriptor && (direction == Direction.Write || prop.Value is JObject))
                        {
                            if (direction == Direction.Read)
                            {
                                var seconds = prop.Value.Value<Int64>("seconds");
                                var nanos = prop.Value.Value<int>("nanos");
                                // Example: seconds 90 and nanos 5000 give the epoch plus 90
                                // seconds followed by .000005000Z, since nanos is left-padded to
                                // nine digits.
                                prop.Value = new JValue(DateTimeExtensions.UnixEpoch.AddSeconds(seconds)
                                    .ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'") + nanos.ToString("0").PadLeft(9, '0') + "Z");
                            }
                            else
                            {
                                Int64 seconds;
                                Int64 nanos;
                                if (prop.Value.Type == JTokenType.Date)
                                {
                                    var date = prop.Value.Value<DateTime>();
                                    var interval = date.ToUniversalTime() - DateTimeExtensions.UnixEpoch;
                                    seconds = (Int64)interval.TotalSeconds;
                                    // Ticks are 100 ns, so leftover ticks times 100 are
                                    // nanoseconds: 900000050 ticks give 90 seconds, 900000000
                                    // whole-second ticks and 50 left over, so nanos 5000.
                                    var wholeSecondTicks = Math.Floor(interval.TotalSeconds) * TimeSpan.TicksPerSecond;
                                    nanos = (Int64)((interval.Ticks - wholeSecondTicks) * 100);
                                }
                                else
                                {
                                    var parts = prop.Value.Value<string>().Split('.');
                                    var date = DateTime.Parse(parts[0] + "Z");
                                    seconds = (Int64)(date.ToUniversalTime() - DateTimeExtensions.UnixEpoch).TotalSeconds;
                                    nanos = Int64.Parse(parts[1].Substring(0, (parts[1].Length) - 1));
                                }
                                // Produces the {seconds, nanos} shape that the read branch expects
                                // back.
                                prop.Value = JToken.FromObject(new Dictionary<string, object>()
                                {
                                    { "seconds", seconds },
                                    { "nanos", nanos }
                                });
                            }
                        }
                        else if (!inner.IsMap && inner.MessageType != Struct.Descriptor)
                        {
                            prop.Value = ConvertTimestamps(prop.Value, inner.MessageType.Fields.InDeclarationOrder(), direction);
                        }
                    }
                }
                // Removal waits until the loop ends so the JObject's property collection is not
                // changed while it is being enumerated.
                foreach (JProperty item in removed)
                {
                    item.Remove();
                }
            }
            return token;
        }

        private enum Direction
        {
            Read,
            Write
        }
    }
}
