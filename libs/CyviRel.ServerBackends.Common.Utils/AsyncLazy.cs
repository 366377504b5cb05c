using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.Common.Utils
{
    /// <summary>
    /// A value created once, asynchronously, by the first one to await it; later awaits get the
    /// same task.
    /// </summary>
    public class AsyncLazy<T> : Lazy<Task<T>>
    {
        public AsyncLazy(Func<Task<T>> taskFactory)
            : base(() => Task.Run(taskFactory))
        {
        }

        public TaskAwaiter<T> GetAwaiter()
        {
            return this.Value.GetAwaiter();
        }
    }
}
