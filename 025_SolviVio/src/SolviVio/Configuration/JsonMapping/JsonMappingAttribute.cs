using System;
using Newtonsoft.Json.Linq;

namespace SolviVio.Configuration.JsonMapping
{
	/// <summary>
	/// Specifies a path mapping.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
	public class JsonMappingAttribute : Attribute
	{
		/// <summary>
		/// The target (with which to generate mappings against).
		/// </summary>
		public string Target { get; private set; }

		/// <summary>
		/// The path.
		/// </summary>
		public string Path { get; private set; }

		/// <summary>
		/// The list mapping mode.
		/// </summary>
		public JsonListMappingMode ListMode { get; private set; }

		/// <summary>
		/// Whether the path is absolute.
		/// </summary>
		public bool Absolute { get { return this.Path.StartsWith("$"); } }
		
		/// <summary>
		/// Create a new instance.
		/// </summary>
		/// <param name="target">The target type name.</param>
		/// <param name="path">The mapped target path.</param>
		/// <param name="listMode">Specifies the mapping mode for list properties.</param>
		public JsonMappingAttribute(string target, string path, JsonListMappingMode listMode = JsonListMappingMode.Auto)
		{
			if (target == null)
				throw new ArgumentNullException(nameof(target));
			if (path == null)
				throw new ArgumentNullException(nameof(path));

			this.Target = target;
			this.Path = path;
			this.ListMode = listMode;
		}
	}
}
