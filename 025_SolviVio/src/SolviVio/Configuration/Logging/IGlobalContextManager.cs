using System.Collections.Generic;

namespace SolviVio.Configuration.Logging
{
    /// <summary>
    /// Global logging context manager.
    /// </summary>
    /// <remarks>
    /// Global contexts are effectively just key-value pair lists of things that are rendered in log
    /// messages as part of the string. They can be used to log things like the deployment the logs
    /// are part of, and similar information. 
    /// </remarks>
    public interface IGlobalContextManager
    {
        void Set(string name, object value);
        /// <summary>
        /// Get returns text, while GetObject returns the stored object. Use GetObject when the
        /// stored value is not a string.
        /// </summary>
        string Get(string name);
        object GetObject(string name);
        void Remove(string name);
        void Clear();
        bool Contains(string name);
        ICollection<string> GetNames();
    }
}
