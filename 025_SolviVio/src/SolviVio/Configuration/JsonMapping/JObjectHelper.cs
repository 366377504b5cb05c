/*
 * Edits Newtonsoft JObject trees by dotted paths. SetValue walks a path such as "$.a.b[2].c",
 * creating missing objects and arrays and padding arrays with nulls, and a "[*]" segment means
 * append a new item. The other helpers find or replace a value through its parent property or
 * array. The original-value helpers pair a value under "x" with a sibling property
 * "x-OriginalValue", and an array item at index i with item i of that sibling array.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolviVio.Configuration.JsonMapping
{
	/// <summary>
	/// Helper methods used in mapping / transforming.
	/// </summary>
	public class JObjectHelper
	{
		/// <summary>
		/// Sets the value on a path, creating intermediate objects as necessary.
		/// </summary>
		/// <param name="targetPath">The path. Arrays can be indexed numerically, starting from 0.</param>
		/// <param name="value">The value to set.</param>
		public JToken SetValue(JObject target, string targetPath, JToken value)
		{
			var currentContainer = target;
			var pathParts = targetPath.Split('.');
			for (int i = 0; i < pathParts.Length; i++)
			{
				var isFirstPart = i == 0;
				var isLastPart = i == pathParts.Length - 1;
				var part = pathParts[i];

				// Skip the root marker.
				if (isFirstPart && part == "$")
					continue;

				// Example: "items[3]" gives propName "items" and index 3, while "items" returns
				// false with propName "items", which the else branch uses as the key.
				if (TryGetArrayIndex(part, out var propName, out var index))
				{
					var jArr = EnsureArrayExists(currentContainer, propName);
					if (isLastPart)
						return SetArrayItem(jArr, index, value);

					// For an indexed segment that is not last, the item at that index becomes the
					// next container; with "[*]" a new object is appended.
					currentContainer = EnsureObjectExists(jArr, index);
				}
				else
				{
					if (isLastPart)
					{
						currentContainer[propName] = value;
						return currentContainer[propName];
					}
					else
						currentContainer = EnsureObjectExists(currentContainer, propName);
				}
			}

			// Reached only when no segment was the last one to set, for example a path of just
			// "$".
			throw new Exception();
		}

		public bool TryGetArrayIndex(string pathPart, out string propName, out int index)
		{
			const string pattern = @"^(.+)(?:\[(\d+|\*)\])$";
			var regEx = new Regex(pattern);
			var match = regEx.Match(pathPart);
			if (match.Success)
			{
				propName = match.Groups[1].Value;
				var ind = match.Groups[2].Value;
				// "*" becomes -1, which SetArrayItem and EnsureObjectExists read as append at the
				// end.
				index = ind == "*" ? -1 : int.Parse(ind);
				return true;
			}
			else
			{
				propName = pathPart;
				index = -1;
				return false;
			}
		}

		public JArray EnsureArrayExists(JObject jObj, string propName)
		{
			if (jObj[propName] == null || jObj[propName].Type == JTokenType.Null)
				jObj[propName] = new JArray();
			else if (jObj[propName].Type != JTokenType.Array)
				throw new Exception("Array expected.");

			return (JArray)jObj[propName];
		}

		public JObject EnsureObjectExists(JArray jArr, int index)
		{
			// An in-range object is reused and an in-range null is replaced; any other type is an
			// error, and an out-of-range or -1 index adds a new object.
			if (index >= 0 && index < jArr.Count)
			{
				var container = jArr[index];
				if (container != null)
				{
					// If the value is an object, return as is.
					if (container.Type == JTokenType.Object)
						return (JObject)container;

					if (container.Type != JTokenType.Null)
						throw new Exception("Object expected.");
				}
			}

			return (JObject)SetArrayItem(jArr, index, new JObject());
		}

		public JObject EnsureObjectExists(JObject jObj, string propName)
		{
			if (jObj[propName] == null || jObj[propName].Type == JTokenType.Null)
				jObj[propName] = new JObject();
			else if (jObj[propName].Type != JTokenType.Object)
				throw new Exception("Object expected.");

			return (JObject)jObj[propName];
		}

		public JToken SetArrayItem(JArray jArr, int index, JToken value)
		{
			if (index < 0)
				index = jArr.Count;

			// Example: with 1 item and index 3, nulls are added until Count is 4, then item 3 is
			// set; an index of -1 became Count above, so one slot is added.
			while (jArr.Count <= index)
				jArr.Add(JValue.CreateNull());

			jArr[index] = value;
			return jArr[index];
		}

		public bool TryFindOriginalValue(JToken sourceValue, out JToken origValue, string suffix = "-OriginalValue")
		{
			origValue = null;

			// Values held in any other kind of parent are not looked up and give false.
			if (sourceValue.Parent.Type == JTokenType.Property)
			{
				var propParent = (JProperty)sourceValue.Parent;
				var propParentParent = (JObject)propParent.Parent;

				origValue = propParentParent[propParent.Name + suffix];
			}
			else if (sourceValue.Parent.Type == JTokenType.Array)
			{
				var arrParent = (JArray)sourceValue.Parent;
				var indexInArrParent = arrParent.IndexOf(sourceValue);

				var arrPropOfArrParent = (JProperty)arrParent.Parent;
				var arrContainerOfArrPropOfArrParent = (JObject)arrPropOfArrParent.Parent;

				var origArr = arrContainerOfArrPropOfArrParent[arrPropOfArrParent.Name + suffix];
				// The counterpart is used only if the sibling exists, is an array and is long
				// enough for the item's index.
				if (origArr != null && origArr.Type == JTokenType.Array && indexInArrParent < ((JArray)origArr).Count)
					origValue = origArr[indexInArrParent];
			}

			return origValue != null;
		}

		public void SetOriginalValue(JToken targetValue, JToken origValue, string suffix = "-OriginalValue")
		{
			if (targetValue.Parent.Type == JTokenType.Property)
			{
				var targetProp = targetValue.Parent as JProperty;
				var targetPropContainer = targetProp.Parent as JObject;

				targetPropContainer[targetProp.Name + suffix] = origValue;
			}
			else if (targetValue.Parent.Type == JTokenType.Array)
			{
				var targetArrParent = (JArray)targetValue.Parent;
				var indexOfTTargetValue = targetArrParent.IndexOf(targetValue);

				var targetArrProperty = (JProperty)targetArrParent.Parent;
				var targetArrPropertyContainer = (JObject)targetArrProperty.Parent;
				// The sibling array is created if absent and padded by SetArrayItem, so the
				// original lands at the same index as the target item.
				var origArr = EnsureArrayExists(targetArrPropertyContainer, targetArrProperty.Name + suffix);

				SetArrayItem(origArr, indexOfTTargetValue, origValue);
			}
		}

		public void ReplaceValue(JToken curValue, JToken newValue)
		{
			if (curValue.Parent.Type == JTokenType.Property)
			{
				var property = (JProperty)curValue.Parent;
				var propertyContainer = (JObject)property.Parent;
				propertyContainer[property.Name] = newValue;
			}
			else if (curValue.Parent.Type == JTokenType.Array)
			{
				var arrayParent = (JArray)curValue.Parent;
				var indexOfCurValue = arrayParent.IndexOf(curValue);
				arrayParent[indexOfCurValue] = newValue;
			}
			else
			{
				throw new InvalidOperationException("Only property and array values can be replaced.");
			}
		}

	}
}
