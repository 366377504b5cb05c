/*
 * Reads and writes a user's stored authentication data through a remote reference to an
 * authentication data store, scoped to one authentication plugin info. Store calls go through a
 * shared lock, so reads and writes on one instance never overlap. Failures are written to the
 * Windows Application event log and the logger, then reported by returning false instead of
 * throwing. UpdateAuthenticationDataStore swaps the store reference and releases the old one, and
 * Dispose releases the current one a single time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.Common;
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    public sealed class AuthenticationDataUpdater : IDisposable, IAuthenticationDataUpdater
    {
        /// <summary>
        /// A remote reference that must be released; it is replaced by
        /// UpdateAuthenticationDataStore and released by Dispose.
        /// </summary>
        private RemoteRef<IAuthenticationDataStore> _storageHandler;
        private AuthenticationInfoCollection _authInfoCollection;
        private bool disposed;
        public bool IsInvalid
        {
            get
            {
                // Always false for this type.
                return false;
            }
        }

        /// <summary>
        /// Lock for each store read and write made through this instance.
        /// </summary>
        private object sync = new object();

        public AuthenticationDataUpdater(IAuthenticationDataStore authenticationDataStore, AuthenticationInfo authenticationPluginInfo)
        {
            if (authenticationDataStore == null)
            {
                throw new ArgumentNullException("authenticationDataStore");
            }

            _storageHandler = new RemoteRef<IAuthenticationDataStore>(authenticationDataStore);

            if (authenticationPluginInfo == null)
            {
                throw new ArgumentNullException("authenticationPluginInfo");
            }
            
            // A one-item collection; UpdateAuthenticationDataToVault relies on Single() to take
            // the plugin name from it.
            _authInfoCollection = new AuthenticationInfoCollection() { authenticationPluginInfo };
        }
        public void Dispose()
        {
            // Repeated calls release the reference only once.
            if (disposed)
            {
                return;
            }

            MfLog.Debug("Dispose");
            
            _storageHandler.Release();
            disposed = true;
        }


        public void UpdateAuthenticationDataStore(IAuthenticationDataStore authenticationDataStore)
        {
            // Releases the previous reference before wrapping the new store.
            _storageHandler?.Release();
            _storageHandler = new RemoteRef<IAuthenticationDataStore>(authenticationDataStore);
        }

        public bool RetrieveAuthenticationDataFromVault(out IAuthenticationDataAdaptor authenticationData)
        {
            // Throws, rather than returning false, when either field is missing.
            if (_storageHandler == null || _authInfoCollection == null)
            {
                throw new System.Exception("Refresh token is not used.");
            }

            authenticationData = null;
            MfLog.Debug("Try to get refresh token from vault");
            try
            {
                lock (sync)
                {
                    AuthenticationData data = _storageHandler.Target.RetrieveAuthenticationData(_authInfoCollection);
                    // When no stored record exists the method still returns true and leaves
                    // authenticationData null, so callers must check the out value as well as the
                    // result.
                    if (data != null)
                    {
                        authenticationData = new AuthenticationDataAdaptor(data);
                    }

                    MfLog.Debug("Retrieved authentication data from vault");
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                var message = "Could not retrieve authentication data from M-Files store." + Environment.NewLine + "Error message: " + ex.Message
                            + Environment.NewLine + ex.StackTrace;
                // Writes an error entry with event id 3 to the Application log, then logs the same
                // message as fatal and returns false.
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "M-Files Connector for SharePoint Online";
                    eventLog.WriteEntry(message, EventLogEntryType.Error, 3);
                }

                MfLog.Fatal(message);
                return false;
            }
        }

        public bool UpdateAuthenticationDataToVault(string loginname, IDictionary<string, string> properties)
        {
            MfLog.Debug($"UpdateAuthenticationDataToVault: {loginname}{properties == null}");
            // A null dictionary or a null RefreshToken value returns false before the store is
            // touched.
            if (properties == null || properties["RefreshToken"] == null)
            {
                MfLog.Warn("UpdateAuthenticationDataToVault Refreshtoken null");
                return false;
            }

            try
            {
                // The record is named after the single plugin info given at construction, and all
                // properties are passed through whole.
                var authenticationData = new AuthenticationData(_authInfoCollection.Single().Name, new AuthenticationProperties(properties));

                lock (sync)
                {
                    // loginname selects which user's record the store updates.
                    _storageHandler.Target.UpdateAuthenticationData(authenticationData, loginname);
                    return true;
                }

            }
            catch (System.Exception ex)
            {
                var message = "Could not update authentication data to M-Files. Error message: " + ex.Message + Environment.NewLine + "Error message: " + ex.Message
                              + Environment.NewLine + ex.StackTrace;
                // Uses the same event log path as the retrieve method, but logs the message as a
                // warning rather than as fatal.
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "M-Files Connector for SharePoint Online";
                    eventLog.WriteEntry(message, EventLogEntryType.Error, 3);
                }

                MfLog.Warn(message);
                return false;
            }
        }
    }
}
