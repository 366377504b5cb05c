using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Represents a type of an object that can be filtered in.
	/// </summary>
	/// <seealso cref="ObjectTypeDeclaration"/>
	public abstract class ObjectFilteringOption : MarshalByRefObject
	{
		/// <summary>
		/// Externally defined type (file extension for example).
		/// </summary>
		public abstract string Extension { get; }
	}
}
