using MFilesAPI;
using System;

namespace CyviRel.Extensibility.Applications
{
    /// <summary>
    /// Standard service.
    /// </summary>
    public abstract class ServiceBase : MarshalByRefObject, IService
    {
        /// <summary>
        /// See <see cref="IService.Name"/>.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// See <see cref="IService.Guid"/>.
        /// </summary>
        public abstract Guid Guid { get; }
    }
}
