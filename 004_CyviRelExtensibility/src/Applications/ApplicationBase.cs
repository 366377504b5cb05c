using System;
using System.Collections.Generic;
using MFilesAPI;

namespace CyviRel.Extensibility.Applications
{
    /// <summary>
    /// Standard application.
    /// </summary>
    /// <remarks>
    /// The vault application may need to add its table to the vault structure.
    /// However, the <see cref="ApplicationBase"/> implementation cannot do this in
    /// its constructor as it does not have the current vault. However, the
    /// lifecycle methods, for example <see cref="ApplicationBase.Initialize(IOperationContext,IApplicationContext)"/>, can.
    /// </remarks>
    public abstract class ApplicationBase : MarshalByRefObject, IApplication
    {
        /// <summary>
        /// See <see cref="IApplication.Initialize(IOperationContext,IApplicationContext)"/>.
        /// </summary>
        public virtual void Initialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
        }

        /// <summary>
        /// See <see cref="IApplication.Reinitialize(IOperationContext,IApplicationContext)"/>.
        /// </summary>
        public virtual void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
        }

        /// <summary>
        /// See <see cref="IApplication.PrepareToStop(IOperationContext,IApplicationContext)"/>.
        /// </summary>
        public virtual void PrepareToStop(IOperationContext operationContext, IApplicationContext applicationContext)
        {
        }

        /// <summary>
        /// See <see cref="IApplication.Uninitialize(IOperationContext,IApplicationContext)"/>.
        /// </summary>
        public virtual void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
        }

        /// <summary>
        /// See <see cref="IApplication.Services"/>.
        /// </summary>
        public virtual IEnumerable<IService> Services => null;

        /// <summary>
        /// See <see cref="IApplication.NotifyVaultAction(IOperationContext,System.String,System.String)"/>.
        /// </summary>
        public virtual void NotifyVaultAction(IOperationContext operationContext, string action, string data)
        {
        }
    }
}
