/*
 * Base classes for log managers. The non-generic base stores the current configuration and the
 * debugger flag, and maps GetLogger<T> to GetLogger(Type). The generic base narrows any
 * ILoggingConfiguration to its own TConfiguration before passing it to the typed
 * UpdateConfiguration that subclasses implement.
 */
namespace SolviVio.Configuration.Logging
{
    using System;
    using MFilesAPI;

    public abstract class LogManagerBase : ILogManager
    {
        private ILoggingConfiguration configuration;

        public abstract void UpdateConfiguration(ILoggingConfiguration configuration);

        public abstract ILogger GetLogger(Type t);

        public abstract void Initialize(Vault vault);
        
        public abstract void EnableLoggingToAttachedDebugger(AttachedDebuggerLoggingSettings settings = null);
        public abstract void DisableLoggingToAttachedDebugger();
        public abstract void Shutdown();

        public abstract IGlobalContextManager GlobalContext { get; }
        
        public abstract IThreadContextManager ThreadContext { get; }

        public ILoggingConfiguration Configuration
        {
            get => configuration;
            protected set
            {
                // Assigning the same reference does nothing. A new value is stored first and then
                // passed to UpdateConfiguration, so Configuration already returns it during the
                // update.
                if (configuration == value) return;
                configuration = value;
                UpdateConfiguration(configuration);
            }
        }

        public ILogger GetLogger<T>()
        {
            return GetLogger(typeof(T));
        }
        
        public bool LogToAttachedDebugger { get; protected set; }
    }

    public abstract class LogManagerBase<TConfiguration> : LogManagerBase, ILogManager<TConfiguration>
        where TConfiguration : class, ILoggingConfiguration, new()
    {
        public abstract void UpdateConfiguration(TConfiguration configuration);

        /// <summary>
        /// Gives null when the stored configuration is not a TConfiguration.
        /// </summary>
        TConfiguration ILogManager<TConfiguration>.Configuration => Configuration as TConfiguration;
        
        public override void UpdateConfiguration(ILoggingConfiguration configuration)
        {
            // A null configuration becomes a default TConfiguration, which the new() constraint
            // makes possible. Any other type than TConfiguration raises an ArgumentException that
            // names the type.
            configuration = configuration ?? new TConfiguration();
            if (!(configuration is TConfiguration config))
                throw new ArgumentException("Unexpected configuration type: " + configuration.GetType().FullName);
            UpdateConfiguration(config);
        }
    }
}
