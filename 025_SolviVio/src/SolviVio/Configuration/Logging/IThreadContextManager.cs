using System.Collections.Generic;

namespace SolviVio.Configuration.Logging
{
    /// <summary>
    /// Provides information about scoped state values.
    /// </summary>
    public interface IThreadContextManager
    {
        /// <summary>
        /// Stores the provided value inside the current scope against the provider name.
        /// </summary>
        /// <param name="name">Property Name</param>
        /// <param name="value">Property Value</param>
        /// <returns> An <see cref="System.IDisposable"/> instance that restores the scope property to it's previous value on dispose.</returns>
        System.IDisposable Set(string name, object value);

        /// <summary>
        /// Stores the provided key value pairs inside the current scope against the provider names.
        /// </summary>
        /// <param name="values">Property Name</param>
        /// <returns> An <see cref="System.IDisposable"/> instance that restores the scope property to it's previous value on dispose.</returns>
        System.IDisposable Set(IReadOnlyCollection<KeyValuePair<string, object>> values);

        /// <summary>
        /// Gets the value of the provided property
        /// </summary>
        /// <param name="name">The key of the property</param>
        /// <param name="value">The output <see cref="object"/> value of the property</param>
        /// <returns>True if the value exists in scope.</returns>
        bool TryGet(string name, out object value);

        /// <summary>
        /// Returns all the context variables in the current scope.
        /// </summary>
        /// <returns>All property <see cref="System.Collections.Generic.KeyValuePair{TKey, TValue}"/> pairs in the current scope</returns>
        IEnumerable<KeyValuePair<string, object>> GetAll();
    }
}
