/*
 * Builds analytics events for Smart Classifier, sending them through an external connector host
 * analytics service made from the application context. CreateEvent returns a builder tagged with
 * the Smart Classifier category and, when an operation context is given, adds the current user's
 * ID, login domain, user name and license type. A failure while reading user details is logged at
 * trace level and the builder is still returned. Failures reported later by the builder come back
 * through LogAnalyticsException.
 */
using System;
using CyviRel.Extensibility.Applications;
using MFilesAPI;
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.AIVaultAppFramework.Logging;
using SolviVio.Configuration.Logging;

namespace CyviRel.SmartClassifier.Analytics
{
    public class AnalyticsService
    {
        private readonly IApplicationContext applicationContext;
        private readonly IAnalyticsService analyticsService;

        /// <summary>
        /// User ID treated as the server itself; it gets fixed login properties instead of a login
        /// account lookup.
        /// </summary>
        private const int ServerUserId = -102;

        /// <summary>
        /// Analytics category for Smart Classifier as a whole
        /// </summary>
        public static readonly string AnalyticsCategory
            = AIAnalyticsCategories.SmartClassifier;
        private readonly ILogger logger;

        public AnalyticsService(string instanceId, IApplicationContext applicationContext)
        {
            this.logger = InstanceLoggerFactory.CreateLogger<AnalyticsService>(instanceId);
            this.applicationContext = applicationContext;
            this.analyticsService = new ExternalConnectorHostAnalyticsService(this.applicationContext);
        }

        public AnalyticsEventBuilder CreateEvent(string eventName, IOperationContext operationContext = null)
        {
            var builder = AnalyticsEventBuilder.CreateBuilder(this.analyticsService, eventName, AnalyticsCategory,
                this.logger == null ? (Action<string, Exception>) null : this.LogAnalyticsException);

            if (operationContext != null)
            {
                try
                {
                    var transactionVault = operationContext.TransactionVault;
                    ((ISessionInfo) transactionVault.SessionInfo).LicenseType(out MFLicenseType _, out string licenseTypeName);
                    var currentLoggedInUserID = transactionVault.CurrentLoggedInUserID;
                    // The "D" format writes the plain decimal ID, e.g. 42 becomes "42" and the
                    // server account "-102".
                    builder.WithProperty(AIAnalyticsProperties.UserId, currentLoggedInUserID.ToString("D"));

                    if (currentLoggedInUserID == ServerUserId)
                    {
                        builder.WithProperty(AIAnalyticsProperties.LoginAccountUserDomain, "");
                        builder.WithProperty(AIAnalyticsProperties.LoginAccountUserName, "(M-Files Server)");
                        builder.WithProperty(AIAnalyticsProperties.LoginAccountLicenseType, licenseTypeName);
                    }
                    else
                    {
                        // The login account is looked up through the application context's
                        // permanent vault, not the transaction vault.
                        var loginAccount = applicationContext.PermanentVault.UserOperations.GetLoginAccountOfUser(currentLoggedInUserID);
                        builder.WithProperty(AIAnalyticsProperties.LoginAccountUserDomain, loginAccount.DomainName);
                        builder.WithProperty(AIAnalyticsProperties.LoginAccountUserName, loginAccount.UserName);
                        builder.WithProperty(AIAnalyticsProperties.LoginAccountLicenseType, licenseTypeName);
                    }
                }
                catch (Exception e)
                {
                    // Properties added before the failure stay on the builder; the remaining ones
                    // are left off.
                    var message =
                        $"An error occurred while fetching user information for analytics event{eventName}. Exception: {e.Message}";
                    // With no logger the whole logging step is skipped through the
                    // null-conditional calls.
                    using (var loggingContext = this.logger?.BeginLoggingContext($"[{eventName}]"))
                        loggingContext?.Trace(e, $"{message}");
                }
            }

            return builder;
        }

        /// <summary>
        /// Passed to the builder as its failure callback; receives the failing method's name and
        /// the exception and writes both at trace level.
        /// </summary>
        private void LogAnalyticsException(string failedMethod, Exception e)
        {
            using (var loggingContext = this.logger?.BeginLoggingContext($"[{failedMethod}]"))
            {
                var message = $"{failedMethod} method failed when trying to send analytics. Exception: {e.Message}";
                loggingContext?.Trace(e, $"{message}");
            }
        }
    }
}
