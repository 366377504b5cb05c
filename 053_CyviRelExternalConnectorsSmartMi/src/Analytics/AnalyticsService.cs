using CyviRel.AIVaultAppFramework.Analytics;
using MFilesAPI;
using System;

namespace CyviRel.ExternalConnectors.SmartMigration.Analytics
{
	/// <summary>
	/// A helper class for adding analytics events.
	/// </summary>
	internal class AnalyticsService
	{
		private readonly Extensibility.Applications.IApplicationContext applicationContext;
		private readonly Lazy<string> vaultGuidLazy;

		/// <summary>
		/// Creates a new analytics service.
		/// </summary>
		/// <param name="applicationContext">The application context.</param>
		public AnalyticsService(Extensibility.Applications.IApplicationContext applicationContext
			)
		{
			this.applicationContext = applicationContext;

			// The vault GUID is read only on first use and then reused for every event.
			this.vaultGuidLazy =
				new Lazy<string>(() =>
				{
					return this.applicationContext.PermanentVault.GetGUID();
				});
		}

		/// <summary>
		/// The category used for adding anlytics events.
		/// </summary>
		public static readonly string AnalyticsCategory = AIAnalyticsCategories.SmartMigration;

		/// <summary>
		/// Creates an event builder.
		/// </summary>
		/// <param name="eventName">The name of the event.</param>
		/// <returns>The event builder.</returns>
		public AnalyticsEventBuilder CreateEvent(string eventName)
		{
			return
				AnalyticsEventBuilder
					.CreateBuilder(new ExternalConnectorHostAnalyticsService(this.applicationContext), eventName, AnalyticsCategory, null)
					.WithProperty(AIAnalyticsProperties.VaultGuid, this.vaultGuidLazy);
		}
	}
}
