using CyviRel.AIVaultAppFramework.Analytics;
using SolviVio;
using SolviVio.Common;
using SolviVio.Configuration.Logging;
using System;
using System.Collections.Generic;
using MA = global::CyviRel.Analytics;

namespace CyviRel.Aino.Analytics
{
   /// <summary>
   /// An analytics service utilizing Base AI's internal analytics.
   /// </summary>
   public class AnalyticsService : IAnalyticsService, IDisposable
   {
      /// <summary>
      /// Default analytics category.
      /// </summary>
      public static readonly string DefaultAnalyticsCategory = "AINO";

      /// <summary>
      /// Indicates if <see cref="MA.Analytics"/> has been properly initialized.
      /// </summary>
      private bool isAnalyticsInitialized;

      /// <summary>
      /// Indicates if <see cref="MA.Analytics"/> has been set with globals.
      /// </summary>
      private bool isVaultInitialized;

      /// <summary>
      /// Logger for logging.
      /// </summary>
      private readonly ILogger logger;

      /// <summary>
      /// Vault application instance.
      /// </summary>
      private readonly IVaultApplication vaultApplication;

      /// <summary>
      /// Application name identifying from where the data originated.
      /// </summary>
      private const string ApplicationName = @"Aino";

      /// <summary>
      /// Analytics instance.
      /// </summary>
      private readonly MA.Analytics analytics;

      /// <summary>
      /// A holder for global properties sent with each event.
      /// </summary>
      private readonly Dictionary<string, string> globalProperties;

      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="vaultApplication"></param>
      public AnalyticsService(IVaultApplication vaultApplication)
      {
         analytics = new CyviRel.Analytics.Analytics();
         this.vaultApplication = vaultApplication;
         globalProperties = new Dictionary<string, string>();
         logger = LogManager.GetLogger<AnalyticsService>();
      }

      /// <summary>
      /// Initializes the internal analytics service.
      /// </summary>
      /// <param name="connectionString"></param>
      /// <param name="jsonAdvancedConfig"></param>
      /// <param name="jsonGlobalProperties"></param>
      /// <param name="force"></param>
      public void Initialize(string connectionString, string jsonAdvancedConfig, string jsonGlobalProperties, bool force = false)
      {
         if (isAnalyticsInitialized && !force)
            return;

         if (string.IsNullOrWhiteSpace(connectionString))
         {
            logger?.Error($"Invalid analytics connection string provided.");
            isAnalyticsInitialized = false;
            return;
         }

         try
         {
            var debugLogsEnabled =
#if DEBUG
            true;
#else
            false;
#endif

            analytics.Initialize(
                MA.TelemetryChannelMode.ServerMode,
                debugLogsEnabled ? MA.DebugLogMode.LogToTempFile : MA.DebugLogMode.Off,
                debugLogsEnabled,
                connectionString,
                ApplicationName,
                ApplicationDefinition.Version.ToString(),
                jsonAdvancedConfig,
                jsonGlobalProperties);

            logger?.Info($"Successfully initialized analytics.");

            isAnalyticsInitialized = true;
         }
         catch (Exception ex)
         {
            logger?.Error(ex, $"Failed to initialize analytics.");
            isAnalyticsInitialized = false;
         }
      }

      private void InitializeVaultGlobals()
      {
         if (isVaultInitialized)
            return;

         if (vaultApplication?.PermanentVault == null)
            return;

         try
         {
            globalProperties[AIAnalyticsProperties.VaultGuid] = vaultApplication.PermanentVault.GetGUID().ToString();
            globalProperties[AIAnalyticsProperties.VaultApplicationGuid] = ApplicationDefinition.Guid.ToString();
            globalProperties[AIAnalyticsProperties.VaultApplicationName] = ApplicationDefinition.Name;
            globalProperties[AIAnalyticsProperties.VaultApplicationVersion] = ApplicationDefinition.Version.ToString();
            globalProperties[AIAnalyticsProperties.VaultApplicationPublisher] = ApplicationDefinition.Publisher;
            globalProperties[AIAnalyticsProperties.ServerVersion] = vaultApplication.PermanentVault.GetServerVersionOfVault().Display;

            isVaultInitialized = true;
         }
         catch (Exception)
         {
            isVaultInitialized = false;
         }
      }

      /// <inheritdoc/>
      public AnalyticsEventBuilder CreateEvent(string eventName, LicensedLoginAccount userAccount = null)
      {
         logger?.Trace($"Creating analytics builder.");
         var builder = AnalyticsEventBuilder.CreateBuilder(
                this,
                eventName,
                userAccount == null ? DefaultAnalyticsCategory : AnalyticsCategories.AinoUser,
                LogAnalyticsException);

         InitializeVaultGlobals();
         logger?.Trace($"Initializing analytics global values.");

         if (userAccount != null && !LicensedLoginAccount.UnknownLoginAccount.Equals(userAccount))
         {
            builder
            .WithProperty(AIAnalyticsProperties.UserId, userAccount.UserId)
            .WithProperty(AIAnalyticsProperties.LoginAccountUserDomain, userAccount.DomainName)
            .WithProperty(AIAnalyticsProperties.LoginAccountUserName, userAccount.UserName)
            .WithProperty(AIAnalyticsProperties.LoginAccountLicenseType, userAccount.LicenseType);
         }

         foreach (var globalProperty in globalProperties)
         {
            builder.WithProperty(globalProperty.Key, globalProperty.Value);
         }

         logger?.Trace($"Event builder completed..");
         return builder;
      }

      private void LogAnalyticsException(string failedMethod, Exception e)
      {
         logger.Trace(e, $"{failedMethod} method failed when trying to send analytics. Exception: {e.Message}");
      }

      /// <inheritdoc/>
      public void TrackEvent(AnalyticsEvent analyticsEvent)
      {
         if (!isAnalyticsInitialized || !isVaultInitialized)
         {
            logger.Warn($"Attempted to track event ", $"${analyticsEvent.EventCategory}-${analyticsEvent.EventName} ", $"before successful initialization.");

            return;
         }

         analytics.TrackCustomEventMetricsWithProperties(
             analyticsEvent.EventName,
             analyticsEvent.EventCategory,
             analyticsEvent.ToJson());
      }

      private bool disposed = false;

      /// <summary>
      /// Disposes the object.
      /// </summary>
      /// <param name="disposing"></param>
      protected virtual void Dispose(bool disposing)
      {
         if (disposed)
            return;

         if (disposing)
         {
            // Dispose managed resources
            if (isAnalyticsInitialized)
               analytics?.Dispose();
         }

         disposed = true;
      }

      /// <summary>
      /// Disposes the object.
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }
   }
}
