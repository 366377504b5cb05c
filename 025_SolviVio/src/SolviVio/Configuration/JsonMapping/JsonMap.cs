/*
 * Holds an ordered list of source-to-target path mappings and applies them to JSON objects. For
 * each mapping, every source token that matches the source path is written to a concrete target
 * path resolved for that token. The mapping's converter, if any, then adjusts the value just
 * written.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviVio.Configuration.JsonMapping
{
	/// <summary>
	/// Defines a mapping for JSON. Use SetPathIndexes when auto-generating to get the correct path indexes.
	/// </summary>
	public class JsonMap : List<JsonValueMapping>
	{
        public JsonMap(Dictionary<string, string> mappings)
        {
            if (mappings == null)
				throw new ArgumentNullException(nameof(mappings));

			// Each key becomes a source path and each value a target path, with null as the third
			// argument.
			foreach (var m in mappings)
				this.Add(new JsonValueMapping(m.Key, m.Value, null));
        }

        public JsonMap()
        {
        }

        public JsonMap CreateReverseMap()
		{
			var reverseMap = new JsonMap();
			foreach (var jm in this)
				reverseMap.Add(jm.Invert());

			return reverseMap;
		}

		public string ConvertSource(string sourceJson, string targetJson = "{}")
		{
			// Dates are left as strings, so date-like text is copied verbatim instead of being
			// parsed and reformatted.
			var jsonSerializerSettings = new JsonSerializerSettings
			{
				DateParseHandling = DateParseHandling.None
			};

			var source = (JObject)JsonConvert.DeserializeObject(sourceJson, jsonSerializerSettings);
			var target = (JObject)JsonConvert.DeserializeObject(targetJson, jsonSerializerSettings);

			MapAllValues(source, target);
			return target.ToString(Formatting.Indented);
		}

		public void MapAllValues(JObject source, JObject target)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (target == null)
				throw new ArgumentNullException(nameof(target));

			// Mappings run in list order, so a later mapping that writes the same target path
			// overwrites an earlier one.
			foreach (var curValueMapping in this)
			{
				MapValues(source, target, curValueMapping);
			}
		}

		public void MapValues(JObject source, JObject target, JsonValueMapping mapping)
		{
			var sourcePathInfo = new JsonPathInfo(mapping.SourcePath);
			var targetPathInfo = new JsonPathInfo(mapping.TargetPath);

			var helper = new JObjectHelper();
			foreach (var jtok in sourcePathInfo.SelectMatchingTokens(source))
			{
				var descendantTargetPath = targetPathInfo.ResolveSettablePath(source, target, sourcePathInfo, jtok.Path);

				JToken targetToken;
				try
				{
					targetToken = helper.SetValue(target, descendantTargetPath, jtok);
				}
				catch (Exception ex)
				{
					throw new Exception($"Error mapping value.\n\tFrom: {jtok.Path}\n\tTo: {descendantTargetPath}", ex);
				}

				try
				{
					// The converter receives both the source token and the value just placed in
					// the target.
					mapping.Converter?.ConvertValue(jtok, targetToken);
				}
				catch (Exception ex)
				{
					var convName = mapping.Converter.GetType().Name;
					throw new Exception($"Error converting value.\n\tConverter: {convName}\n\tFrom: {jtok.Path}\n\tTo: {descendantTargetPath}", ex);
				}
			}
		}

		public string SetPathIndexes(string sourceValuePath, string targetPath)
		{
			var updatedTargetPath = targetPath;

			var arrExpReg = new Regex(@"\[\*\]");
			var arrIndReg = new Regex(@"\[\d+\]");
			var sourceMatches = arrIndReg.Matches(sourceValuePath);

			// Each concrete index in the source path replaces the next "[*]" in the target, left
			// to right; for example "$.a[2].b[5].c" with "$.x[*].y[*]" gives "$.x[2].y[5]".
			foreach (Match sourceMatch in sourceMatches)
				updatedTargetPath = arrExpReg.Replace(updatedTargetPath, sourceMatch.Value, 1);

			return updatedTargetPath;
		}
	}
}
