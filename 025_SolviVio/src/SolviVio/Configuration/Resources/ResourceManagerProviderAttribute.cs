using System;
using System.Resources;

namespace SolviVio.Configuration.Resources
{
	/// <summary>
	/// Indicates that the decorated class is providing a resource manager that is e.g. used to determine the
	/// property and class name on the UI during configuration serialization and deserialization.
	/// </summary>
	[AttributeUsage( AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Struct, AllowMultiple = true, Inherited = true )]
	public abstract class ResourceManagerProviderAttribute : Attribute
	{
		/// <summary>
		/// Resource manager implementation that provides the textual information.
		/// </summary>
		public abstract ResourceManager ResourceManager { get; }
	}
}
