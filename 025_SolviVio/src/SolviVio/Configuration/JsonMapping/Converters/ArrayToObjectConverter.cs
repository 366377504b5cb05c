/*
 * Rebuilds a JSON object from an array, pairing array positions with the data members of TObject
 * sorted by their DataMember Order, and writes the result over the target token. A non-undefined
 * value the helper finds under "-OriginalValue" for the source takes priority and is copied as is.
 * Array entries equal to a member's editor default are left out of the object.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace SolviVio.Configuration.JsonMapping.Converters
{
    public class ArrayToObjectConverter<TObject> : IJsonValueConverter
    {
        public void ConvertValue(JToken sourceValue, JToken targetValue)
        {
            var helper = new JObjectHelper();

            if (helper.TryFindOriginalValue(sourceValue, out var originalValue, "-OriginalValue") &&
                originalValue.Type != JTokenType.Undefined)
            {
                helper.ReplaceValue(targetValue, originalValue);
                return;
            }

            // An object source returns early and leaves the target untouched.
            if (sourceValue.Type == JTokenType.Object)
                return;

            JToken tokenValue = null;
            if (sourceValue.Type == JTokenType.Array)
            {
                var sourceArr = (JArray)sourceValue;
                var map = new JObject();

                // Element 0 goes to the lowest-ordered member. Elements beyond the member count
                // are ignored, and members beyond the array length get no entry.
                var dms = DataMemberInfo.GetDataMembers(typeof(TObject))
                    .OrderBy(dmi => dmi.DataMemberAttr.Order);
                int i = 0;
                foreach (var dm in dms)
                {
                    var identifier = dm.DataMemberAttr.Name ?? dm.Name;
                    // Without a JsonConfEditorAttribute the default is a null JValue, so null
                    // array entries are dropped too. With defaults {a: 0, b: ""}, the array [0,
                    // "x"] gives {b: "x"}.
                    var defaultValue = new JValue(dm.GetAttribute<JsonConfEditorAttribute>()?.DefaultValue);
                    var currentValue = i < sourceArr.Count ? sourceArr[i] : null;

                    if (currentValue != null && currentValue.Type != JTokenType.Undefined && 
                        !JToken.DeepEquals(defaultValue, currentValue))
                        map[identifier] = currentValue;

                    i++;
                }

                tokenValue = map;
            }
            
            // Sources that are neither arrays nor objects, such as strings, end up as undefined on
            // the target.
            if (tokenValue == null)
                tokenValue = JValue.CreateUndefined();

            helper.ReplaceValue(targetValue, tokenValue);
        }

        public IJsonValueConverter Invert()
        {
            return new ObjectToArrayConverter<TObject>();
        }
    }
}
