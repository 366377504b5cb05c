using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// One reference tree of a text: a placeholder such as <c>%PROPERTY_1120.PROPERTY_0%</c>
	/// names a chain of properties, followed from the object through its lookups; the last
	/// property's values are the tree's text.
	/// </summary>
	[Obsolete("Use the PlaceholderTemplate classes instead.")]
	public class ReferenceTree
	{
		/// <summary>
		/// Decides the output format of a tree.
		/// </summary>
		public enum ResolutionType
		{
			/// <summary> The values as users see them. </summary>
			DisplayValue,
			/// <summary> The IDs of the values. </summary>
			ID
		}

		/// <summary>
		/// The placeholder of a tree and the property chain it names.
		/// </summary>
		public class TreeMap
		{
			private static readonly Regex placeholder = new Regex(@"%(PROPERTY_\d+(?:\.PROPERTY_\d+)*)%", RegexOptions.Compiled);

			/// <summary> The placeholder as written in the text. </summary>
			public string PlaceholderString { get; set; }

			/// <summary> The property definitions to follow, in order. </summary>
			public int[] PropertyDefs { get; set; }

			/// <summary>
			/// The trees of a text: one per distinct placeholder.
			/// </summary>
			public static List<TreeMap> ParseIDs(Vault vault, string text, bool hideMissingValues)
			{
				return placeholder.Matches(text ?? "").Cast<Match>()
					.Select(m => m.Value).Distinct()
					.Select(Parse)
					.ToList();
			}

			/// <summary>
			/// The tree of one placeholder.
			/// </summary>
			public static TreeMap Parse(string placeholderString)
			{
				var body = placeholderString.Trim('%');
				return new TreeMap
				{
					PlaceholderString = placeholderString,
					PropertyDefs = body.Split('.').Select(p => int.Parse(p.Substring("PROPERTY_".Length), CultureInfo.InvariantCulture)).ToArray()
				};
			}
		}

		/// <summary> The tree's placeholder. </summary>
		public TreeMap Map { get; }

		/// <summary> The values at the end of the tree. </summary>
		public List<TypedValue> Values { get; } = new List<TypedValue>();

		private readonly ResolutionType type;
		private readonly bool hideMissingValues;

		/// <summary>
		/// Resolves the tree from the object (its properties given as context).
		/// </summary>
		public ReferenceTree(Vault vault, string objVerStr, PropertyValues contextProps, TreeMap map, ResolutionType type, bool hideMissingValues = true)
		{
			this.Map = map;
			this.type = type;
			this.hideMissingValues = hideMissingValues;
			this.Values.AddRange(Resolve(vault, contextProps, map.PropertyDefs));
		}

		/// <summary>
		/// Follows the property chain from the given properties.
		/// </summary>
		internal static IEnumerable<TypedValue> Resolve(Vault vault, PropertyValues start, int[] chain)
		{
			IEnumerable<PropertyValues> level = new[] { start };
			for (int i = 0; i < chain.Length; i++)
			{
				var values = level
					.Select(p => p.IndexOf(chain[i]) == -1 ? null : p[p.IndexOf(chain[i])].Value)
					.Where(v => v != null && !v.IsNULL())
					.ToList();
				if (i == chain.Length - 1)
					return values;
				level = values
					.SelectMany(v => v.GetValueAsLookups().Cast<Lookup>())
					.Select(l => new ObjVerEx(vault, l).Properties)
					.ToList();
			}
			return Enumerable.Empty<TypedValue>();
		}

		/// <summary>
		/// The values joined with "; ", or the placeholder itself when there are none and missing values are shown.
		/// </summary>
		public override string ToString()
		{
			if (this.Values.Count == 0)
				return this.hideMissingValues ? "" : this.Map.PlaceholderString;
			return string.Join("; ", this.Values.Select(v => this.type == ResolutionType.ID
				? string.Join(",", v.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item.ToString(CultureInfo.InvariantCulture)).DefaultIfEmpty(v.GetValueAsUnlocalizedText()))
				: v.DisplayValue));
		}

		/// <summary>
		/// The matches of the pattern in the text.
		/// </summary>
		public static MatchCollection GetMatches(string pattern, string text)
		{
			return Regex.Matches(text ?? "", pattern);
		}

		/// <summary>
		/// The functions a text can hold: FOREACH, DATEDIFF and COUNT over reference trees.
		/// </summary>
		public static class ProcessCmd
		{
			private static PropertyValues Properties(Vault vault, ObjVer objVer, PropertyValues propertyValues)
			{
				return propertyValues ?? new ObjVerEx(vault, objVer).Properties;
			}

			private static TreeMap Tree(string text)
			{
				return TreeMap.ParseIDs(null, text, true).FirstOrDefault();
			}

			/// <summary>
			/// <c>%FOREACH(#{tree of objects}, #{tree from each object})%</c>: the second tree resolved
			/// from every object the first names, joined with "; ".
			/// </summary>
			public static string ForEach(Vault vault, ObjVer objVer, PropertyValues propertyValues, Match match, bool hideMissingValues)
			{
				var objects = Tree(match.Groups[2].Value);
				var each = Tree(match.Groups[3].Value);
				if (objects == null || each == null)
					return hideMissingValues ? "" : match.Value;
				var texts = Resolve(vault, Properties(vault, objVer, propertyValues), objects.PropertyDefs)
					.SelectMany(v => v.GetValueAsLookups().Cast<Lookup>())
					.SelectMany(l => Resolve(vault, new ObjVerEx(vault, l).Properties, each.PropertyDefs))
					.Select(v => v.DisplayValue)
					.ToList();
				return string.Join("; ", texts);
			}

			/// <summary>
			/// <c>%DATEDIFF(#{first date}, #{second date})%</c>: the whole days from the first date to the second.
			/// </summary>
			public static string DateDiff(Vault vault, ObjVer objVer, PropertyValues propertyValues, Match match, bool hideMissingValues)
			{
				var from = Tree(match.Groups[2].Value);
				var to = Tree(match.Groups[3].Value);
				var props = Properties(vault, objVer, propertyValues);
				var a = from == null ? null : Resolve(vault, props, from.PropertyDefs).FirstOrDefault();
				var b = to == null ? null : Resolve(vault, props, to.PropertyDefs).FirstOrDefault();
				if (a == null || b == null || !(a.Value is DateTime da) || !(b.Value is DateTime db))
					return hideMissingValues ? "" : match.Value;
				return ((int)(db.Date - da.Date).TotalDays).ToString(CultureInfo.InvariantCulture);
			}

			/// <summary>
			/// <c>%COUNT(#{tree})%</c>: how many values the tree ends in (lookups counted one by one).
			/// </summary>
			public static string Count(Vault vault, ObjVer objVer, PropertyValues propertyValues, Match match, bool hideMissingValues)
			{
				var tree = Tree(match.Groups[2].Value);
				if (tree == null)
					return hideMissingValues ? "" : match.Value;
				var count = Resolve(vault, Properties(vault, objVer, propertyValues), tree.PropertyDefs)
					.Sum(v => v.DataType == MFDataType.MFDatatypeLookup || v.DataType == MFDataType.MFDatatypeMultiSelectLookup ? v.GetValueAsLookups().Count : 1);
				return count.ToString(CultureInfo.InvariantCulture);
			}
		}
	}
}
