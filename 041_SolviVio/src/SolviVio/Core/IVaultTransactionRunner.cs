namespace SolviVio.Core
{
    using SolviVio.Common;
    using MFilesAPI;
    using System;

    /// <summary>
    /// Defines methods for running a task within the transaction.
    /// </summary>
    public interface IVaultTransactionRunner
    {
        /// <summary>
        /// Runs the callback in a transaction; the nested overloads take an existing vault to run
        /// inside.
        /// </summary>
        void Run(Action<Vault> callback);
        void RunNested(Vault vault, Action<Vault> callback);
        void Run(Action<Vault, EventHandlerEnvironment> callback);
        void RunNested(Vault vault, Action<Vault, EventHandlerEnvironment> callback);
    }
}
