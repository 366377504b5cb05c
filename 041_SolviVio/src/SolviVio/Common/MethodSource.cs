using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System;

namespace SolviVio.Common
{
	/// <summary>
	/// Derived from IMethodSource.
	/// </summary>
	public class MethodSource : IMethodSource
	{
		/// <summary>
		/// Gets the instance methods of the implementing source that carry the given attribute.
		/// </summary>
		/// <typeparam name="T">The attribute the returned methods must have.</typeparam>
		/// <param name="unused">If true, an empty list is returned.</param>
		/// <returns>List of methods that have the attribute.</returns>
		public virtual IEnumerable<MethodInfo> GetMethodsByAttribute<T>(bool unused = false) where T : Attribute
		{
            // When unused is true, the reflection lookup is skipped and an empty list is returned.
            if (unused)
			{
				return new List<MethodInfo>();
			}

			// Public and non-public instance methods are included, and inherited attributes count
			// because of the true argument.
			return GetType()
				.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
				.Where((method) => method.IsDefined(typeof(T), true));
		}
	}
}
