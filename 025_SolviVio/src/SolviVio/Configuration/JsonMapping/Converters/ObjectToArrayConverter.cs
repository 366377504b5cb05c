using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace SolviVio.Configuration.JsonMapping.Converters
{
    /// <summary>
    /// <see cref="IJsonValueConverter"/> for converting an object to an array.
    /// </summary>
    public class ObjectToArrayConverter<TObject>
        : IJsonValueConverter
    {
        /// <summary>
        /// Converts a <see cref="JObject"/> into a <see cref="JArray"/>.
        /// </summary>
        /// <param name="sourceValue">The source object.</param>
        /// <param name="targetValue">The target object.</param>
        public void ConvertValue(JToken sourceValue, JToken targetValue)
        {
            JToken convertedValue = null;
            if (sourceValue.Type == JTokenType.Object)
            {
                var sourceObj = (JObject)sourceValue;

                var arr = new JArray();
                // Array positions follow DataMember Order, so the inverse conversion relies on the
                // same ordering of TObject's members.
                foreach (var mi in DataMemberInfo.GetDataMembers(typeof(TObject)).OrderBy(dmi => dmi.DataMemberAttr.Order))
                {
                    // The data member name, when given, must match the JSON key; otherwise the CLR
                    // member name is used.
                    var key = mi.DataMemberAttr.Name ?? mi.Name;
                    var defval = mi.GetAttribute<JsonConfEditorAttribute>()?.DefaultValue;
                    var member = sourceObj[key];
                    // Missing and null members both fall back to the editor default, which itself
                    // may be null.
                    if (member != null && member.Type != JTokenType.Null)
                        arr.Add(member);
                    else
                        arr.Add(new JValue(defval));
                }

                convertedValue = arr;
            }

            var helper = new JObjectHelper();
            // The original is stored even when the source was not an object.
            helper.SetOriginalValue(targetValue, sourceValue, "-OriginalValue");

            // A non-object source produces an undefined token instead of an array.
            if (convertedValue == null)
                convertedValue = JValue.CreateUndefined();
            helper.ReplaceValue(targetValue, convertedValue);
        }

        /// <summary>
        /// Inverts the conversion.
        /// </summary>
        /// <returns>Returns the inverted <see cref="ArrayToObjectConverter{TObject}"/>.</returns>
        public IJsonValueConverter Invert()
        {
            return new ArrayToObjectConverter<TObject>();
        }
    }
}
