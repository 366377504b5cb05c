/*
 * Keeps the client contexts of one M-Files principal and keeps its authentication data in step
 * between the client context builder's token storage and the vault. UpdatePrincipalAuthorization
 * is the entry point: it passes new authentication data to the builder, clears pooled contexts
 * when the builder asks for it, looks up the authorized user through a borrowed context, and
 * writes the stored tokens to the vault when they differ from the given data. When the builder
 * supports storage-to-vault sync, a background loop wakes every sync period, pulls authentication
 * data from the vault and feeds it back into UpdatePrincipalAuthorization. The sync object
 * serializes these paths, and Dispose stops the loop and releases the updater.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper;
using Mfiles.SharePoint.Connector.Core.HelperClasses;
using CyviRel.Logging;
using NLog;

namespace Mfiles.SharePoint.Connector.Core.Pools
{
    /// <summary>
    /// Each different M-Files authentication argument set ends up in it's own principal pool.
    /// Synchronization is done in this pool.
    /// Principal pool manages pools each for their own user, but only one user can exist.
    /// </summary>
    public sealed class PrincipalPool<TClientContext> : RotatedList<TClientContext>, IDisposable
        where TClientContext : class
    {
        /// <summary>
        /// Builds the pooled client contexts and holds the principal's authentication state; every
        /// token read and update in this class goes through it.
        /// </summary>
        IClientContextBuilder<TClientContext> clientContextBuilder;

        /// <summary>
        /// At most one background sync loop is kept here; tokenSource is disposed and nulled by the
        /// loop's continuation once the loop ends.
        /// </summary>
        private Task task;
        private CancellationTokenSource tokenSource;

        /// <summary>
        /// Created in UpdatePrincipalAuthorization for non-application principals and replaced when
        /// it reports IsInvalid; while it is null or invalid the sync loop skips its turn.
        /// </summary>
        private IAuthenticationDataUpdater _authenticationDataUpdater;

        private readonly TimeSpan _authenticationSyncPeriod;

        public bool HasStorageToVaultSyncSupported => clientContextBuilder.HasStorageToVaultSyncSupported;

        /// <summary>
        /// User from the last successful lookup; it is handed back through authorizedUserInfo and
        /// used as the user name for vault writes.
        /// </summary>
        private UserInfo _authorizedUser;

        private readonly Func<TClientContext, UserInfo> _getAuthorizedUserFunc;

        private readonly Func<IAuthenticationDataStore, IAuthenticationDataUpdater>
            _authenticationDataUpdaterCreator;

        /// <summary>
        /// Taken both by callers and by the sync loop; the loop calls UpdatePrincipalAuthorization
        /// while already holding it, which works because Monitor locks are reentrant on the same
        /// thread.
        /// </summary>
        private object sync = new object();

        public PrincipalPool(
            TimeSpan maxClientContextAge,
            IClientContextBuilder<TClientContext> clientContextBuilder,
            TimeSpan authenticationSyncPeriod,
            Func<TClientContext, UserInfo> getAuthorizedUserFunc,
            Func<IAuthenticationDataStore, IAuthenticationDataUpdater> authenticationDataUpdaterCreator
        ) : base(maxClientContextAge)
        {
            this.clientContextBuilder = clientContextBuilder;
            _authenticationSyncPeriod = authenticationSyncPeriod;
            _getAuthorizedUserFunc = getAuthorizedUserFunc;
            _authenticationDataUpdaterCreator = authenticationDataUpdaterCreator;
        }

        /// <summary>
        /// Cancels first so the loop's delay wakes up, then waits for the continuation, which
        /// completes however the loop ended.
        /// </summary>
        public void Dispose()
        {
            CancelSynchronization();
            task?.Wait();
            task?.Dispose();
            task = null;
            (_authenticationDataUpdater as IDisposable)?.Dispose();
            _authenticationDataUpdater = null;
        }

        private void StartSynchronization()
        {
            if (!HasStorageToVaultSyncSupported)
                return;

            // A null task gives !null ?? false = false, so a loop starts; a running task gives
            // true and returns; a completed task gives false and a new loop replaces it.
            if (!task?.IsCompleted ?? false)
                return;

            // The diagnostics context value is read on the calling thread and set again on the
            // worker thread, both in the loop and in the continuation, so background log lines
            // keep the connection id.
            var connectionName = MappedDiagnosticsContext.Get("connectionId");
            tokenSource = new CancellationTokenSource();
            task = Task.Run(() => { SynchronizeAuthenticationDataOnBackground(connectionName, tokenSource.Token); }, tokenSource.Token)
                .ContinueWith(previousTask =>
                {
                    if (!string.IsNullOrEmpty(connectionName))
                    {
                        MappedDiagnosticsContext.Set("connectionId", connectionName);
                    }
                    // Runs whatever the outcome of the loop, so the next StartSynchronization
                    // creates a fresh token source.
                    tokenSource?.Dispose();
                    tokenSource = null;
                    MfLog.Debug("Synchronization task is completed");
                });
            MfLog.Debug("Synchronization task is started");
        }

        private void SynchronizeAuthenticationDataOnBackground(string connectionName, CancellationToken cancellationToken)
        {
            while(!cancellationToken.IsCancellationRequested)
            {
                if (!string.IsNullOrEmpty(connectionName))
                {
                    MappedDiagnosticsContext.Set("connectionId", connectionName);
                }

                // Sleeps one sync period; cancelling the token interrupts the wait instead of
                // waiting out the period.
                Task.Delay(_authenticationSyncPeriod, cancellationToken).Wait();
                if (cancellationToken.IsCancellationRequested)
                    break;

                MfLog.Trace("Check if synchronization can be done.");

                lock (sync)
                {
                    // No updater yet, or it reports itself invalid: skip this turn and try again
                    // next period.
                    if (_authenticationDataUpdater == null)
                        continue;

                    if (_authenticationDataUpdater.IsInvalid)
                        continue;

                    MfLog.Trace("Synchronization begin");

                    // Nothing retrieved from the vault means nothing to apply this turn.
                    if (!_authenticationDataUpdater.RetrieveAuthenticationDataFromVault(out IAuthenticationDataAdaptor updatedAuthenticationDataAdaptor))
                        continue;

                    // Checked again after the vault round trip so a cancel during retrieval stops
                    // the data from being applied.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // A null store keeps the updater's current store. Since this runs inside the
                    // running task, the StartSynchronization reached from here sees an incomplete
                    // task and returns without starting a second loop.
                    UpdatePrincipalAuthorization(updatedAuthenticationDataAdaptor, null, out var _);

                    MfLog.Trace("Synchronization done");
                }
            }
        }

        private void CancelSynchronization()
        {
            // Only signals the token; the loop stops at its next delay or cancellation check.
            tokenSource?.Cancel();
            MfLog.Debug("Synchronization cancelled.");
        }


        public ClientContextBuilderInformation GetClientContextBuilderInformation()
        {
            return clientContextBuilder.GetClientContextBuilderInformation();
        }

        public void UpdatePrincipalAuthorization(IAuthenticationDataAdaptor authenticationData, IAuthenticationDataStore authenticationDataStore, out UserInfo authorizedUserInfo)
        {
            // Stays null for application principals, since only the non-application branch assigns
            // it.
            authorizedUserInfo = null;

            lock (sync)
            {
                if (authenticationData?.AuthorizationCode != null)
                    MfLog.Trace($"AuthorizationCode: {LoggingHelper.PrepareAuthorizationCode(authenticationData.AuthorizationCode)}");

                if (authenticationData?.RefreshToken != null)
                    MfLog.Trace($"RefreshToken: {LoggingHelper.PrepareRefreshToken(authenticationData.RefreshToken)}");

                if (authenticationData?.AccessToken != null)
                    MfLog.Trace($"AccessToken: {LoggingHelper.PrepareAccessToken(authenticationData.AccessToken)}");

                // Null authentication data is treated as a logout and stops syncing; any other
                // data starts the loop if it is not already running.
                if (clientContextBuilder.HasStorageToVaultSyncSupported)
                {
                    if (authenticationData == null)
                        CancelSynchronization();
                    else
                        StartSynchronization();
                }

                // The builder reports through clear whether the cached client contexts must be
                // dropped for the new data.
                clientContextBuilder.UpdatePrincipalAuthorization(authenticationData, out bool clear);

                // If Authentication data is updated clear connection pool.
                if (clear)
                {
                    ClearAll();
                }

                // Application principals skip the user lookup and the vault write entirely.
                if (!clientContextBuilder.GetClientContextBuilderInformation().IsApplicationPrincipal)
                {
                    if (authenticationData == null)
                    {
                        _authorizedUser = null;
                        (_authenticationDataUpdater as IDisposable)?.Dispose();
                        _authenticationDataUpdater = null;
                    }
                    else
                    {
                        if (_authenticationDataUpdater == null || _authenticationDataUpdater.IsInvalid)
                        {
                            (_authenticationDataUpdater as IDisposable)?.Dispose();
                            _authenticationDataUpdater = _authenticationDataUpdaterCreator.Invoke(authenticationDataStore);
                        }

                        PoolItem<TClientContext> item = null;
                        try
                        {
                            // Borrows a context only to ask who the user is; a failing lookup is
                            // logged and keeps the previous _authorizedUser, and finally always
                            // hands the item back.
                            item = GetOrCreatePoolItem();
                            if (item != null)
                            {
                                _authorizedUser = _getAuthorizedUserFunc.Invoke(item.Item);
                            }
                        }
                        catch (Exception e)
                        {
                            MfLog.Debug("Failed to get authorized user: stack: " + e.StackTrace);
                        }
                        finally
                        {
                            if (item != null)
                                MarkAsAttached(item);
                        }
                    }


                    authorizedUserInfo = _authorizedUser;

                    if (clientContextBuilder.HasStorageToVaultSyncSupported)
                    {
                        var tokenFromTokenStorage = clientContextBuilder.GetAuthenticationDataFromStorage();
                        // No storage to compare against, so nothing is written to the vault.
                        if (tokenFromTokenStorage == null)
                            return;

                        if (authenticationData == null)
                        {
                            if (tokenFromTokenStorage.Count != 0)
                            {
                                MfLog.Warn("Token storage is not empty for logged out user.");
                            }
                            return;
                        }

                        // Only keys present in token storage are compared, case-sensitively.
                        // Storage {A:1} with data {A:1, B:2} gives no difference; storage {A:1}
                        // with data {A:2}, or with data lacking A, does.
                        bool tokensDifference = false;
                        AuthenticationProperties authenticationDataAsDictionary = authenticationData.Properties;
                        foreach (var key in tokenFromTokenStorage.Keys)
                        {
                            if (!authenticationDataAsDictionary.ContainsKey(key))
                            {
                                tokensDifference = true;
                                break;
                            }
                            if (string.Compare(tokenFromTokenStorage[key], authenticationDataAsDictionary[key], false) != 0)
                            {
                                tokensDifference = true;
                                break;
                            }
                        }

                        if (tokensDifference)
                        {
                            // The caller's newer store is handed to the updater before the write;
                            // from the sync loop the store is null and the old one stays.
                            if (authenticationDataStore != null)
                            {
                                _authenticationDataUpdater.UpdateAuthenticationDataStore(authenticationDataStore);
                            }
                            // The vault write is keyed by user name, so it is skipped while the
                            // user is unknown.
                            if (_authorizedUser == null)
                            {
                                MfLog.Warn("Authorized user is unknown, update to vault skipped.");
                            }
                            else if (!_authenticationDataUpdater.UpdateAuthenticationDataToVault(_authorizedUser.UserName, tokenFromTokenStorage))
                            {
                                MfLog.Warn("Update to vault failed.");
                            }
                        }
                    }
                }
            }
        }

        public IDictionary<string, string> GetAuthenticationDataFromStorage()
        {
            // Locked so a read does not interleave with an authorization update on the same
            // builder.
            lock (sync)
            {
                return clientContextBuilder.GetAuthenticationDataFromStorage();
            }
        }

        public PoolItem<TClientContext> GetOrCreatePoolItem()
        {
            lock (sync)
            {
                // Builds a new context through the builder only when the list has none to reuse;
                // the returned item is marked as in use until MarkAsAttached hands it back.
                var clientContext = GetOrCreateListItem(() => clientContextBuilder.Build());

                return new PoolItem<TClientContext>(clientContext);
            }
        }

        /// <summary>
        /// Returns the wrapped list item to the base list so the context can be reused; a null item
        /// is rejected.
        /// </summary>
        public void MarkAsAttached(PoolItem<TClientContext> poolItem)
        {
            if (poolItem == null)
            {
                throw new ArgumentNullException("poolItem");
            }

            MarkAsAttached(poolItem.ListItem);
        }
    }
}
