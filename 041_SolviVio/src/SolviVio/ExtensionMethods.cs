using System;
using System.Linq;
using System.Text;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration;

namespace SolviVio
{
	/// <summary>
	/// Extension methods over the host API types that the framework's builders, caches and
	/// placeholders use: identifier resolution, property value collections, aliases and lookups.
	/// </summary>
	public static class ExtensionMethods
	{
		/// <summary>
		/// Resolves a reference (ID, alias, GUID or <see cref="MFIdentifier"/>) to the ID of a
		/// metadata structure item of the given type.
		/// </summary>
		public static int ResolveID(this Vault vault, Type type, object reference)
		{
			return MFIdentifier.ResolveID(vault, type, reference);
		}

		/// <summary>
		/// Resolves a reference to an object: an object ID, version or lookup as it is, a GUID
		/// through the vault, a number as the object's ID.
		/// </summary>
		public static ObjID ResolveItem(this Vault vault, object item)
		{
			switch (item)
			{
				case ObjID objID:
					return objID;
				case ObjVer objVer:
					return objVer.ObjID;
				case Lookup lookup:
					var fromLookup = new ObjID();
					fromLookup.SetIDs(lookup.ObjectType, lookup.Item);
					return fromLookup;
				case ObjectVersion objectVersion:
					return objectVersion.ObjVer.ObjID;
			}
			var text = item?.ToString() ?? throw new ArgumentNullException(nameof(item));
			if (Guid.TryParse(text, out var guid))
				return vault.ObjectOperations.GetObjIDByGUID(guid.ToString("B").ToUpperInvariant());
			var byId = new ObjID();
			byId.ID = MFIdentifier.ResolveID(vault, typeof(ObjID), item);
			return byId;
		}

		/// <summary>
		/// The state, with its workflow's administrative data.
		/// </summary>
		public static StateAdmin GetStateAdmin(this Vault vault, MFIdentifier state)
		{
			var stateId = state.Resolve(vault, typeof(State)).ID;
			foreach (WorkflowAdmin workflow in vault.WorkflowOperations.GetWorkflowsAdmin())
			{
				foreach (StateAdmin stateAdmin in workflow.States)
				{
					if (stateAdmin.ID == stateId)
						return stateAdmin;
				}
			}
			throw new ArgumentException($"State {stateId} not found.", nameof(state));
		}

		/// <summary>
		/// The ';'-separated aliases, trimmed, without empty ones.
		/// </summary>
		public static string[] ToAliasArray(this SemanticAliases aliases)
		{
			return (aliases?.Value ?? "").Split(';').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
		}

		/// <summary>
		/// The property value of the collection, or null when it has none for the property.
		/// </summary>
		public static PropertyValue GetProperty(this PropertyValues propertyValues, int propertyDef)
		{
			var index = propertyValues.IndexOf(propertyDef);
			return index == -1 ? null : propertyValues[index];
		}

		/// <summary>
		/// True when the collection has a value for the property that is not empty.
		/// </summary>
		public static bool HasValue(this PropertyValues propertyValues, int propertyDef)
		{
			var property = propertyValues.GetProperty(propertyDef);
			return property != null && !property.Value.IsNULL();
		}

		/// <summary>
		/// Removes the property from the collection; false when it was not there.
		/// </summary>
		public static bool RemoveProperty(this PropertyValues propertyValues, int propertyDef)
		{
			var index = propertyValues.IndexOf(propertyDef);
			if (index == -1)
				return false;
			propertyValues.Remove(index);
			return true;
		}

		/// <summary>
		/// Sets the property value, replacing a value for the same property.
		/// </summary>
		public static void SetProperty(this PropertyValues propertyValues, PropertyValue propertyValue)
		{
			var index = propertyValues.IndexOf(propertyValue.PropertyDef);
			if (index == -1)
				propertyValues.Add(-1, propertyValue);
			else
				propertyValues[index] = propertyValue;
		}

		/// <summary>
		/// Sets the property to the typed value, replacing a value for the same property.
		/// </summary>
		public static void SetProperty(this PropertyValues propertyValues, int propertyDef, TypedValue value)
		{
			var propertyValue = new PropertyValue { PropertyDef = propertyDef };
			propertyValue.Value = value;
			propertyValues.SetProperty(propertyValue);
		}

		/// <summary>
		/// Sets the property to a value of the data type, replacing a value for the same property.
		/// </summary>
		public static void SetProperty(this PropertyValues propertyValues, int propertyDef, MFDataType dataType, object value)
		{
			var propertyValue = new PropertyValue { PropertyDef = propertyDef };
			propertyValue.Value.SetValue(dataType, value);
			propertyValues.SetProperty(propertyValue);
		}

		/// <summary>
		/// Adds a lookup to the property, creating a multi-select lookup value when the property is not there.
		/// </summary>
		public static bool AddLookup(this PropertyValues propertyValues, int propertyDef, int item, int version = -1)
		{
			var property = propertyValues.GetProperty(propertyDef);
			if (property == null)
			{
				property = new PropertyValue { PropertyDef = propertyDef };
				property.Value.SetValue(MFDataType.MFDatatypeMultiSelectLookup, new Lookups());
				propertyValues.Add(-1, property);
			}
			return property.AddLookup(item, version);
		}

		/// <summary>
		/// Adds a lookup to the object version's object, to that version when <paramref name="exactVersion"/> is set, else to the latest.
		/// </summary>
		public static bool AddLookup(this PropertyValues propertyValues, int propertyDef, ObjVer item, bool exactVersion)
		{
			return propertyValues.AddLookup(propertyDef, item.ID, exactVersion ? item.Version : -1);
		}

		/// <summary>
		/// Removes a lookup from the property; false when the property or the lookup is not there.
		/// </summary>
		public static bool RemoveLookup(this PropertyValues propertyValues, int propertyDef, int item)
		{
			var property = propertyValues.GetProperty(propertyDef);
			return property != null && property.RemoveLookup(item);
		}

		/// <summary>
		/// The texts as a host API string collection.
		/// </summary>
		public static Strings ToStrings(this System.Collections.Generic.IEnumerable<string> texts)
		{
			var strings = new Strings();
			foreach (var text in texts)
				strings.Add(-1, text);
			return strings;
		}

		/// <summary>
		/// The values as readable text: one "property: value" per line.
		/// </summary>
		public static string ToStringEx(this PropertyValues propertyValues)
		{
			var text = new StringBuilder();
			foreach (PropertyValue propertyValue in propertyValues)
				text.AppendLine($"{propertyValue.PropertyDef}: {propertyValue.Value.GetValueAsUnlocalizedText()}");
			return text.ToString();
		}

		/// <summary>
		/// True when both collections point at the same items (and versions, unless ignored), in
		/// the same order unless the order is ignored.
		/// </summary>
		public static bool IsEqual(this Lookups left, Lookups right, EqualityCompareOptions options = EqualityCompareOptions.Default)
		{
			if (left == null || right == null)
				return false;
			if (left.Count != right.Count)
				return false;
			Func<Lookup, string> key = l => options.HasFlag(EqualityCompareOptions.LookupIgnoreVersions)
				? $"{l.ObjectType}-{l.Item}"
				: $"{l.ObjectType}-{l.Item}-{l.Version}";
			var a = left.Cast<Lookup>().Select(key);
			var b = right.Cast<Lookup>().Select(key);
			if (options.HasFlag(EqualityCompareOptions.LookupsIgnoreOrder))
			{
				a = a.OrderBy(k => k, StringComparer.Ordinal);
				b = b.OrderBy(k => k, StringComparer.Ordinal);
			}
			return a.SequenceEqual(b);
		}
	}
}
