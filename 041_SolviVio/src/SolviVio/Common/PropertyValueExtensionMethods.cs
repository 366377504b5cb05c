using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Extension methods for the <see cref="PropertyValue"/> and <see cref="PropertyValues"/> classes.
	/// </summary>
	public static class PropertyValueExtensionMethods
	{
		/// <summary>
		/// Expands placeholders in format against propertyValues and targetObjVer. Braced IDs and
		/// the FOREACH, DATEDIFF and COUNT functions are resolved by the resolver, which runs once
		/// before the reference trees are applied and once after.
		/// </summary>
		public static string ExpandPlaceholderText(this PropertyValues propertyValues, Vault vault, ObjVer targetObjVer, string format, bool hideMissingValues = true)
		{
			// The lambda captures format and rewrites it in place, so each call works on the text
			// left by the previous one.
			Action resolver = () =>
			{
				// Resolve any internal ID's
				foreach (Match match in ReferenceTree.GetMatches("(?<!#){([^{])*?}", format))
				{
					// Stays null when the marker character is anything other than S, T or Y, and
					// is passed to ResolveID as is.
					Type type = null;

					try
					{
						// The character two positions before the match picks the kind of ID: S for
						// class, T for object type, Y for property definition. A match starting at
						// index 0 or 1 makes Substring throw, and that match is skipped unchanged.
						switch (format.Substring(format.IndexOf(match.Value) - 2, 1))
						{
							case "S":
								type = typeof(ObjectClass);
								break;
							case "T":
								type = typeof(ObjType);
								break;
							case "Y":
								type = typeof(PropertyDef);
								break;
						}
					}
					catch (Exception) { continue; }

					// Replace swaps every occurrence of the braced text, not just this match.
					format = format.Replace(match.Value, ExtensionMethods.ResolveID(vault, type, match.Value.TrimStart('{').TrimEnd('}')).ToString());
				}

				// Resolve any functions
				foreach (Match match in ReferenceTree.GetMatches("%FOREACH\\(\\s*?(\\#\\{(.*)\\},\\s*?\\#\\{(.*)\\}\\s*)\\)%", format))
				{
					format = format.Replace(match.ToString(), ReferenceTree.ProcessCmd.ForEach(vault, targetObjVer, propertyValues, match, true));
				}

				foreach (Match match in ReferenceTree.GetMatches("%DATEDIFF\\(\\s*?(\\#\\{(.*)\\},\\s*?\\#\\{(.*)\\}\\s*)\\)%", format))
				{
					format = format.Replace(match.ToString(), ReferenceTree.ProcessCmd.DateDiff(vault, targetObjVer, propertyValues, match, true));
				}

				foreach (Match match in ReferenceTree.GetMatches("%COUNT\\(\\s*?(\\#\\{(.*)\\}\\s*)\\)%", format))
				{
					format = format.Replace(match.ToString(), ReferenceTree.ProcessCmd.Count(vault, targetObjVer, propertyValues, match, true));
				}
			};


			resolver();

			// Each tree's placeholder string is replaced by its display value, starting from the
			// text left by the first resolver pass.
			var result = new ReferenceTrees(vault, targetObjVer.ToString(true), propertyValues, format, ReferenceTree.ResolutionType.DisplayValue, hideMissingValues)
				.Aggregate(format, (current, tree) => current.Replace(tree.Map.PlaceholderString, tree.ToString()));

			format = result;
			resolver();

			return format;
		}

		/// <summary>
		/// Returns the value of a <see cref="PropertyValue"/> or a default value if the property value is null.
		/// </summary>
		/// <typeparam name="T">Type of the property. Use object for untyped.</typeparam>
		/// <param name="pv">The property value to fetch.</param>
		/// <param name="defaultValue">Default value to use if the actual value is null.</param>
		/// <returns>The value of the property or the default value.</returns>
		public static T GetValue<T>( this PropertyValue pv, T defaultValue )
		{
			// Only a null pv yields defaultValue; a value that cannot be cast to T throws.
			return ( null == pv )
				? defaultValue
				: (T)pv.Value.Value;
		}

		/// <summary>
		/// Returns the value of a <see cref="PropertyValue"/>
		/// </summary>
		/// <typeparam name="T">Type of the property. Use object for untyped.</typeparam>
		/// <param name="pv">The property value to fetch.</param>
		/// <returns>The value of the property.</returns>
		public static T GetValue<T>( this PropertyValue pv )
		{
			// No null check, so a null pv throws NullReferenceException.
			return (T)pv.Value.Value;
		}

		/// <summary>
		/// Compares two property values for equality. E.g. uses the custom comparison logic for lookup properties.
		/// </summary>
		/// <param name="left"></param>
		/// <param name="right"></param>
		/// <param name="options">Override comparison options.</param>
		/// <returns>True, if the property values are equal.</returns>
		public static bool IsEqual( this PropertyValue left, PropertyValue right, EqualityCompareOptions options = EqualityCompareOptions.Default )
		{
			// A null on either side is never equal, even when both are null.
			if ( null == left || null == right )
				return false;

			// Values of different property definitions are unequal whatever they hold.
			if ( left.PropertyDef != right.PropertyDef )
				return false;

			if ( false == left.Value.IsEqual( right.Value, options ) )
				return false;

			return true;
		}

		/// <summary>
		/// Add an item and version to a property as a lookup value.
		/// This will add a new lookup to the property if the item is missing or has a different version.
		/// </summary>
		/// <param name="prop">Property that is changing.</param>
		/// <param name="item">The item I.D to add to the property.</param>
		/// <param name="version">The version of the item to add if applies.</param>
		/// <returns></returns>
		public static bool AddLookup(this PropertyValue prop, int item, int version = -1)
		{
			var lookups = prop.Value.GetValueAsLookups();

			int index = lookups.GetLookupIndexByItem(item);
			// An existing lookup of the same item with another version is kept, so the property
			// can then hold the item twice with two versions.
			if ((index == -1) || ((index != -1) && lookups[index].Version != version))
			{
				var lookup = new Lookup();
				lookup.Item = item;
				lookup.Version = version;
				lookups.Add(-1, lookup);
				// Writes the changed lookups back, keeping the property's current data type.
				prop.Value.SetValue(prop.Value.DataType, lookups);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Removes an item as a lookup value from a property.
		/// </summary>
		/// <param name="prop">Property that is changing.</param>
		/// <param name="item">The item I.D to remove.</param>
		/// <returns></returns>
		public static bool RemoveLookup(this PropertyValue prop, int item)
		{
			var lookups = prop.Value.GetValueAsLookups();

			int index = lookups.GetLookupIndexByItem(item);
			if (index != -1)
			{
				// Only the single index returned by GetLookupIndexByItem is removed.
				lookups.Remove(index);
				prop.Value.SetValue(prop.Value.DataType, lookups);
				return true;
			}

			return false;
		}
	}
}
