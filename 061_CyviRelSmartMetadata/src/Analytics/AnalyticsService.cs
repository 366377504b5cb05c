/*
 * Builds Smart Metadata analytics events stamped with the vault GUID, server version and vault
 * application version. The constructor only prepares lazy factories, so the vault is first queried
 * when one of those values is read. CreateEvent hands the values to a new builder and, when a
 * logger is set, wires in LogAnalyticsException as the builder's failure callback.
 */
using System;
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.Extensibility.Applications;
using SolviVio.Common;
using MFilesAPI;

namespace CyviRel.SmartMetadata.Analytics
{
	public class AnalyticsService
	{
		private readonly IApplicationContext applicationContext;
		/// <summary>
		/// Each Lazy runs its factory at most once per instance, on the first read of Value, and
		/// reuses that result for every later event.
		/// </summary>
		private readonly Lazy<string> vaultGuidLazy;
		private readonly Lazy<string> serverVersionLazy;
		private readonly Lazy<string> vaultApplicationVersionLazy;

		internal IMetadataPredictorLogger Logger { get; set; }

		public static readonly string AnalyticsCategory = AIAnalyticsCategories.SmartMetadata;

		public AnalyticsService(IApplicationContext applicationContext, IMetadataPredictorLogger logger)
		{
			this.applicationContext = applicationContext;
			Logger = logger;

			vaultGuidLazy = new Lazy<string>(() =>
				this.applicationContext.PermanentVault.GetGUID());

			serverVersionLazy = new Lazy<string>(() =>
				this.applicationContext.PermanentVault.GetServerVersionOfVault().Display);

			vaultApplicationVersionLazy = new Lazy<string>(() =>
				ApplicationDefinition.Version.ToString());
		}

		public AnalyticsEventBuilder CreateEvent(
			string eventName)
		{
			return AnalyticsEventBuilder
				.CreateBuilder(
					new ExternalConnectorHostAnalyticsService(applicationContext),
					eventName,
					AnalyticsCategory,
					Logger == null? null: new Action<string, Exception>(LogAnalyticsException))
				.WithProperty(AIAnalyticsProperties.VaultGuid, vaultGuidLazy)
				.WithProperty(AIAnalyticsProperties.ServerVersion, serverVersionLazy)
				.WithProperty(AIAnalyticsProperties.VaultApplicationVersion, vaultApplicationVersionLazy);
		}

		private void LogAnalyticsException(string failedMethod, Exception e)
		{
			Logger.AddMsg($"{failedMethod} method failed when trying to send analytics. Exception: {e.Message}");
		}
	}
}
