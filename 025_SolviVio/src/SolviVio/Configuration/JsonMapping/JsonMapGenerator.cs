using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolviVio.Configuration.JsonMapping
{
	/// <summary>
	/// Generates JSON maps from data member mapping attributes.
	/// </summary>
	public class JsonMapGenerator
	{
		/// <summary>
		/// The first mapper whose CanMap accepts a member takes it over, which also stops recursion
		/// into that member's own members.
		/// </summary>
		public List<IJsonValueMapper> CustomMappers { get; private set; } = new List<IJsonValueMapper>();

		/// <summary>
		/// A member that produces a mapping sets Skip, so its children are not mapped a second
		/// time.
		/// </summary>
		public JsonMap Generate(Type type, string target)
		{
			var map = new JsonMap();

			var walker = new DataMemberWalker();
			walker.Walk(type, (dm, ctrl) =>
			{
				var mapping = GenerateMapping(dm, target);
				if (mapping != null)
				{
					map.Add(mapping);
					ctrl.Skip = true;
				}
			});

			return map;
		}

		private JsonValueMapping GenerateMapping(DataMemberInfo dataMember, string target)
		{
			// Is a specific mapping defined?
			var mapAttr = GetMappingAttribute(dataMember, target);
			if (mapAttr == null)
				return null;

			// We have a property to map.
			// Are there any specific converters that are defined?
			var customMapper = this.CustomMappers.FirstOrDefault(cm => cm.CanMap(dataMember, mapAttr));

			// If not, and the properties type has properties itself, we'll assume that
			// we want to recurse and let GenerateMapping be called for them.
			if (customMapper == null && DataMemberInfo.GetDataMembers(dataMember.UnderlyingType, dataMember).Length != 0)
				return null;

			var dataMemberTargetPath = GetDataMemberTargetPath(dataMember, mapAttr);

			// Define the default mapping.
			var mapping = new JsonValueMapping(
				GetDataMemberSourcePath(dataMember, dataMemberTargetPath, mapAttr.ListMode),
				dataMemberTargetPath,
				null
			);

			// If the custom mapper can handle this type, defer to that instead.
			if (customMapper != null)
				mapping = customMapper.CreateMapping(dataMember, mapAttr, mapping);
			
			return mapping;
		}

		public JsonMappingAttribute GetMappingAttribute(DataMemberInfo dataMember, string target)
		{
			return dataMember
				.GetAttributes<JsonMappingAttribute>()
				.Where(a => a.Target == target)
				.FirstOrDefault();
		}

		/// <summary>
		/// A path starting with "$" is used as is. Otherwise it is appended to the parent's target
		/// path, adding "[*]" when the parent is a list. Failing that, it is appended to the
		/// absolute path in the declaring class's JsonMapping attribute. If none applies, it
		/// throws.
		/// </summary>
		public string GetDataMemberTargetPath(DataMemberInfo dataMember, JsonMappingAttribute mapAttr)
		{
			// Absolute?
			if (mapAttr.Absolute)
			{
				return mapAttr.Path;
			}

			// Relative to a parent?
			var parentInfo = dataMember.Parent;
			if (parentInfo != null)
			{
				var pInfoMapAttr = GetMappingAttribute(parentInfo, mapAttr.Target);
				if (pInfoMapAttr != null)
				{
					var targetParentPath = GetDataMemberTargetPath(parentInfo, pInfoMapAttr);
					if (parentInfo.IsList && !targetParentPath.EndsWith("[*]"))
						targetParentPath += "[*]";
					return targetParentPath + "." + mapAttr.Path;
				}
			}

			// Relative to the class of the parent?
			var classDefinedMappingAttributes = dataMember.MemberInfo.DeclaringType.GetCustomAttributes(inherit: false);
			var defAbsolute = classDefinedMappingAttributes
				.Select((attr) => attr as JsonMappingAttribute)
				.Where((attr) => attr != null)
				.FirstOrDefault();

			// Relative to the class is only supported if defined with the absolute path.
			if (defAbsolute != null)
			{
				if (defAbsolute.Absolute)
					return defAbsolute.Path + "." + mapAttr.Path;

				throw new Exception("JsonMappingAttributes defined for classes must use absolute paths.");
			}

			throw new Exception("Base path could not be resolved for relative path definition.");
		}

		/// <summary>
		/// Ancestors always use Items mode, so a list ancestor adds "[*]". For the member itself in
		/// Auto mode, "[*]" is added only when the target path has more "[*]" than the source path
		/// built so far. For example, target "x[*].v" against source "$.list" gives "$.list[*]".
		/// </summary>
		public string GetDataMemberSourcePath(DataMemberInfo dataMember, string targetPath, JsonListMappingMode mode)
		{
			// Get the parent.
			var path = dataMember.Parent == null ? "$" : GetDataMemberSourcePath(dataMember.Parent, targetPath, JsonListMappingMode.Items);

			// Add the member name.
			var name = dataMember.DataMemberAttr.Name ?? dataMember.Name;
			path += "." + name;

			// Is this maybe a list?
			if (dataMember.IsList)
			{
				// Try to resolve from the other properties
				if (mode == JsonListMappingMode.Auto)
				{
					var ourPathExpecations = new Regex(@"\[\*\]").Matches(targetPath).Count;
					var otherPathExpectations = new Regex(@"\[\*\]").Matches(path).Count;
					if (ourPathExpecations > otherPathExpectations)
						mode = JsonListMappingMode.Items;
				}
				
				if (mode == JsonListMappingMode.Items)
					path += "[*]";
			}

			return path;
		}
	}
}
