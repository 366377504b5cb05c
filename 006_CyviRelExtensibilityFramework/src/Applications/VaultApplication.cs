using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Diagnostics;
using System.Threading;

namespace CyviRel.Extensibility.Framework.Applications
{
    /// <summary>
    /// Base of the framework's vault applications: keeps the application context, the
    /// configuration manager and the stop token, and creates the services when started.
    /// </summary>
    public abstract class VaultApplication : ApplicationBase
    {
        private CancellationTokenSource stopTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Constructor; the default configuration manager keeps configurations in named-value storage.
        /// </summary>
        protected VaultApplication()
        {
            this.ConfigurationManager = new ConfigurationManager(this);
        }

        /// <summary>
        /// The context the server handed in.
        /// </summary>
        public IApplicationContext ApplicationContext { get; protected set; }

        /// <summary>
        /// Keeps the configurations of the services.
        /// </summary>
        public IConfigurationManager ConfigurationManager { get; protected set; }

        /// <summary>
        /// Logging and diagnostics nodes, if the application sets them up.
        /// </summary>
        public IVaultApplicationDiagnostics Diagnostics { get; protected set; }

        /// <summary>
        /// Cancelled when the application is stopping.
        /// </summary>
        public CancellationToken StopToken => this.stopTokenSource.Token;

        /// <summary>
        /// Creates the services of the application.
        /// </summary>
        protected abstract void CreateServices(IOperationContext operationContext);

        /// <inheritdoc />
        public override void Initialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            this.ApplicationContext = applicationContext;
            if (this.stopTokenSource.IsCancellationRequested)
                this.stopTokenSource = new CancellationTokenSource();
            this.CreateServices(operationContext);
        }

        /// <inheritdoc />
        public override void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            this.ApplicationContext = applicationContext;
        }

        /// <inheritdoc />
        public override void PrepareToStop(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            this.stopTokenSource.Cancel();
        }

        /// <inheritdoc />
        public override void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            this.stopTokenSource.Cancel();
        }
    }
}
