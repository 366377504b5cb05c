using System;

namespace SolviVio.Configuration.Logging
{
    public interface ILogManager
    {
        ILoggingConfiguration Configuration { get; }

        /// <summary>
        /// Configure the logging context.
        /// </summary>
        /// <param name="vault">Vault instance, or <c>null</c> if a vault is not available.</param>
        void Initialize(MFilesAPI.Vault vault);

        void UpdateConfiguration(ILoggingConfiguration configuration);
        ILogger GetLogger<T>();
        ILogger GetLogger(Type t);

        bool LogToAttachedDebugger { get; }
        void EnableLoggingToAttachedDebugger(AttachedDebuggerLoggingSettings settings = null);
        void DisableLoggingToAttachedDebugger();

        void Shutdown();

        /// <summary>
        /// Get a manager for the updating the global logging context.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This context is available for all loggers.
        /// </para>
        /// <para>
        /// This method can be called before the log manager is initialized.
        /// </para>
        /// </remarks>
        IGlobalContextManager GlobalContext { get; }

        /// <summary>
        /// Get a manager for the updating the thread logging context.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This context is available for all loggers running in the <u>current thread</u>.
        /// </para>
        /// <para>
        /// This method can be called before the log manager is initialized.
        /// </para>
        /// </remarks>
        IThreadContextManager ThreadContext { get; }
    }

    /// <summary>
    /// Exposes the configuration as its concrete type. The new property hides the base one, so
    /// which one is used depends on the static type of the reference.
    /// </summary>
    public interface ILogManager<TConfiguration> :ILogManager
        where TConfiguration : class, ILoggingConfiguration
    {
        new TConfiguration Configuration { get; }
        /// <summary>
        /// An overload, not a replacement, so the base UpdateConfiguration taking
        /// ILoggingConfiguration can still be called.
        /// </summary>
        void UpdateConfiguration(TConfiguration configuration);
    }
}
