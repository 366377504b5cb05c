/*
 * Keeps the per-instance state behind the site-information dashboard: the configuration, the last
 * known item count, the last failure and whether a count is running. SetConfiguration must run
 * first, because it fixes the site URL and realm source and loads any stored count through the
 * data collector. StartEvaluation then counts the site on a background task. StopEvaluation
 * cancels that run through the shared token source. The run's result or error is written to the
 * public properties and saved through the data collector, where the dashboard generator reads it
 * on its next refresh.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper;
using Mfiles.SharePoint.Connector.Online.VaultAccess;


namespace Mfiles.SharePoint.Connector.Online.DashboardGeneration
{
    public class InstanceState
    {
        /// <summary>
        /// A value of -1 means no count is known. It is set from stored site information or from a
        /// finished run, and it goes back to -1 after a failed run.
        /// </summary>
        public long ItemsCount { get; private set; } = -1;

        public bool HasInitialized { get; private set; }

        /// <summary>
        /// This is null until SetConfiguration creates the collector, and GetSiteRealm is called
        /// again on every read.
        /// </summary>
        public string SiteRealm => siteRealmCollector?.GetSiteRealm();

        /// <summary>
        /// Holds the error from the latest failed run. Only a successful run clears it; a cancelled
        /// run leaves it as it was.
        /// </summary>
        public Exception Failure { get; internal set; }

        public bool EvaluationOngoing { get; private set; }

        public bool HasApplicationAuthorizationConfigured => configuration?.AppPrincipalSettings?.IsConfigured ?? false;

        private Core.RepositorySessionConfiguration.Configuration configuration;
        private CancellationTokenSource cancellationTokenSource;
        private string siteUrl;
        private ISiteRealmCollector siteRealmCollector;
        private IDataCollectorFromNvs dataCollector;

        public InstanceState(IDataCollectorFromNvs dataCollector)
        {
            this.dataCollector = dataCollector;
        }

        public void SetConfiguration(Core.RepositorySessionConfiguration.Configuration configuration, string instance)
        {
            this.configuration = configuration;

            // The configuration is replaced on every call, but the site URL, realm collector and
            // stored count are taken only once, on the first call whose Location is non-empty. A
            // later change of Location does not move siteUrl.
            if (!HasInitialized && !string.IsNullOrEmpty(configuration.Location))
            {
                siteUrl = configuration.Location;
                this.siteRealmCollector = new SiteRealmCollector(null, siteUrl);

                // Loads a count saved by an earlier run, so it can be shown without counting
                // again. If nothing is stored, ItemsCount stays at -1.
                SiteInformation siteInformation = this.dataCollector.ReadSiteInformation(instance);
                this.ItemsCount = siteInformation?.ItemsCount ?? -1;

                HasInitialized = true;
            }
        }

        /// <summary>
        /// This only requests cancellation. The run ends when one of the token checks or the
        /// pending HTTP call observes the request. The call does nothing while no run is active or
        /// before the run has created its token source.
        /// </summary>
        public void StopEvaluation()
        {
            if (EvaluationOngoing && cancellationTokenSource != null)
            {
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            }
        }

        public void StartEvaluation(string instance)
        {
            // Without initialization there is no site URL or realm to build a client from.
            if (!HasInitialized)
            {
                return;
            }

            // Runs in the background so the dashboard request returns at once. EvaluationOngoing
            // is set before the task is queued, so the evaluation always clears it last.
            EvaluationOngoing = true;
            Task.Run(() => this.EvaluateImpl(instance));
        }

        private void EvaluateImpl(string instance)
        {
            try
            {
                // The token source is created here, on the background thread, so StopEvaluation
                // can reach it only after this point. It is disposed when the block exits.
                using (this.cancellationTokenSource = new CancellationTokenSource())
                {
                    using (var certificate = CertificateLoader.LoadCertificate(this.configuration.AppPrincipalSettings))
                    {
                        // Cancellation is checked between the slow setup steps, so a Stop skips
                        // the remaining work.
                        if (this.cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            return;
                        }

                        var siteInformationCollector = new SiteInformationCollector(this.siteUrl, certificate, this.configuration.AppPrincipalSettings.ClientId, this.SiteRealm);

                        if (this.cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            return;
                        }

                        // The continuation runs whether the count succeeds, faults or is
                        // cancelled. When it is cancelled, neither branch matches, so ItemsCount
                        // and Failure keep their earlier values and nothing is saved.
                        var siteSizeTask = siteInformationCollector.EvaluateSiteSizeAsync(this.cancellationTokenSource.Token).ContinueWith(task =>
                        {
                            if (!task.IsFaulted &&
                                !task.IsCanceled)
                            {
                                this.ItemsCount = task.Result;
                                this.Failure = null;

                                // Write data to NVS
                                SiteInformation siteInformation = new SiteInformation
                                {
                                    ItemsCount = this.ItemsCount
                                };

                                this.dataCollector.WriteSiteInformation(instance, siteInformation);
                            }
                            else if (task.IsFaulted &&
                                !task.IsCanceled)
                            {
                                // A faulted task wraps its error in an AggregateException, so the
                                // inner exception is kept to give a readable message.
                                if (task.Exception != null && task.Exception.InnerException != null)
                                {
                                    this.Failure = task.Exception.InnerException;
                                }
                                else
                                {
                                    this.Failure = task.Exception;   
                                }
                                
                                // On failure the saved count is reset to -1 as well, so the
                                // dashboard offers "Show information" instead of an outdated
                                // number.
                                this.ItemsCount = -1;

                                // Write data to NVS
                                SiteInformation siteInformation = new SiteInformation
                                {
                                    ItemsCount = this.ItemsCount
                                };

                                this.dataCollector.WriteSiteInformation(instance, siteInformation);
                            }
                        });
                        // Blocking here keeps the certificate and token source undisposed until
                        // the HTTP calls and the continuation have finished.
                        Task.WaitAll(siteSizeTask);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches errors from loading the certificate or building the client, and
                // anything thrown by the continuation, such as a failed save. ItemsCount is left
                // unchanged here.
                this.Failure = ex;
            }
            finally
            {
                // Clearing the source and the flag in finally means every exit path, including an
                // early return or an exception, ends the run for the dashboard.
                this.cancellationTokenSource = null;
                EvaluationOngoing = false;
            }
        }
    }
}
