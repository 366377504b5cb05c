namespace SolviVio.Common
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// Provides a method source that can provide methods that are marked
    /// with a certain attribute.
    /// </summary>
    public interface IMethodSource
    {
        /// <summary>
        /// Gets the methods from type <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">Contract type.</typeparam>
        /// <param name="unused">Not used.</param>
        /// <returns></returns>
        IEnumerable<MethodInfo> GetMethodsByAttribute<T>(bool unused = false)
            where T : Attribute;
    }
}
