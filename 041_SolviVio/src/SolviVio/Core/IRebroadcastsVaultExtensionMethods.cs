namespace SolviVio.Core
{
    using MFilesAPI;
    using System.Collections.Generic;

    /// <summary>
    /// Interface for implementing rebroadcast functionality of the method calls.
    /// </summary>
    public interface IRebroadcastsVaultExtensionMethods
    {
        /// <summary>
        /// Reports whether method calls can be rebroadcast; callers check this before calling
        /// BroadcastVaultExtensionMethodCall.
        /// </summary>
        bool CanRebroadcastVaultExtentionMethodCalls();
        /// <summary>
        /// Identifier of the queue that carries rebroadcast method calls.
        /// </summary>
        string GetRebroadcastQueueId();

        /// <summary>
        /// Synchronous broadcast queue will do.
        /// </summary>
        /// <param name="vaultExtensionMethodProxyId">ID of the method proxy that will be eventually called.</param>
        /// <param name="currentUserId">User identifier of the user that triggered the event.</param>
        /// <param name="vault">Vault.</param>
        /// <param name="inputParams">Input params.</param>
        void BroadcastVaultExtensionMethodCall(string vaultExtensionMethodProxyId, int currentUserId, Vault vault, IEnumerable<string> inputParams);
    }
}
