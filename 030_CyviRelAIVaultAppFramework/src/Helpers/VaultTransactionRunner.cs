/*
 * Runs a caller's delegate inside a nested vault transaction by having the vault call back into
 * this object as an extension method. RunNested stores the delegate under a fresh GUID in a locked
 * dictionary and invokes the runJob extension method with that id as JSON. It removes the entry
 * afterwards, whether or not the call succeeded. ExecuteExtensionMethod, reached through that
 * call, looks the delegate up and runs it against the transaction vault. It records any non-COM
 * exception so RunNested can raise it alongside the COM failure.
 */
using SolviVio.Core;
using SolviVio.Common;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility;

namespace CyviRel.AIVaultAppFramework.Helpers
{
    /// <summary>
    /// Runs the callback within a nested transaction by executing a vault extension method handled by this service.
    /// </summary>
    public class VaultTransactionRunner : MarshalByRefObject, IVaultTransactionRunner, IExtensionMethodTarget, IService
    {
        private const string ExtensionMethodName = "runJob";
        private readonly Vault vault;
        private readonly string applicationGuid;

        /// <summary>
        /// The caller side and the extension method side both use this dictionary, so every access
        /// happens under a lock on it.
        /// </summary>
        private readonly Dictionary<string, TransactionInfo> callbacks;
        private class TransactionInfo
        {
            public Action<MFilesAPI.Vault, EventHandlerEnvironment> Callback { get; set; }
            public Exception Error { get; set; }
        }

        public string Name { get => nameof(VaultTransactionRunner); }
        /// <summary>
        /// A new Guid is parsed on each read and is passed along with the application GUID when the
        /// extension method is invoked.
        /// </summary>
        public Guid Guid { get => new Guid("8e000aea-54cd-4189-aa3f-a46d0d5c24c3"); }

        public VaultTransactionRunner(Vault vault, string applicationGuid)
        {
            this.vault = vault;
            this.applicationGuid = applicationGuid;
            this.callbacks = new Dictionary<string, TransactionInfo>();
        }

		/// <inheritdoc />
		public void Run(Action<MFilesAPI.Vault> callback)
		{
			this.RunNested(vault, callback);
		}
		/// <inheritdoc />
		public void RunNested(Vault vault, Action<MFilesAPI.Vault> callback) => this.RunNested(vault, (v, env) => callback(v));

		/// <inheritdoc />
		public void Run(Action<MFilesAPI.Vault, EventHandlerEnvironment> callback)
		{
			this.RunNested(this.vault, callback);
		}

		/// <inheritdoc />
		public void RunNested(MFilesAPI.Vault vault, Action<MFilesAPI.Vault, EventHandlerEnvironment> callback)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            // We run in a new vault object, so cannot use SolviVio.Common.ExecutionContext.Transaction for capturing callback.
            string uniqueId = Guid.NewGuid().ToString();
            var transaction = new TransactionInfo()
            {
                Callback = callback
            };
            
            lock (callbacks)
                callbacks[uniqueId] = transaction;

            try
            {
                // The payload {"ID":"<uniqueId>"} is what ExecuteExtensionMethod parses back to
                // find the delegate.
                vault.ExtensionMethodOperations.ExecuteVaultExtensionMethodEx(
                    this.applicationGuid,
                    this.Guid.ToString(),
                    "unused",
                    ExtensionMethodName,
                    "{\"ID\":\"" + uniqueId + "\"}"
                );
            }
            catch (COMException ex)
            {
                // A recorded error means the delegate itself failed, so both exceptions are
                // combined; otherwise the COM exception is rethrown unchanged.
                if (transaction.Error != null)
                    throw new RestoredComException(ex, transaction.Error);

                throw;
            }
            finally
            {
                lock (this.callbacks)
                    this.callbacks.Remove(uniqueId);
            }
        }

        public string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            if (!string.IsNullOrWhiteSpace(input))
            {
                var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(input);
                // The first value is taken regardless of its key, and an id missing from the
                // dictionary makes the indexer throw KeyNotFoundException.
                var uniqueId = values.Values.FirstOrDefault();

                TransactionInfo info;
                lock (this.callbacks)
                    info = this.callbacks[uniqueId];

                try
                {
                    // No event handler environment is available here, so the two-argument delegate
                    // receives null.
                    info.Callback(operationContext.TransactionVault, null);
                }
                catch (Exception ex)
                {
                    // COM exceptions reach RunNested on their own; other exceptions are stored
                    // before being rethrown.
                    if (!(ex is COMException))
                        info.Error = ex;

                    throw;
                }
            }

            // m-files extension need to get result.
            return "";
        }

        public bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method)
        {
            // Only the runJob method passes, compared case-insensitively.
            return method.Equals(ExtensionMethodName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
