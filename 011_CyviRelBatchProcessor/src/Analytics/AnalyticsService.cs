using System;
using CyviRel.AIVaultAppFramework.Analytics;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;
using IApplicationContext = CyviRel.Extensibility.Applications.IApplicationContext;

namespace CyviRel.BatchProcessor.Analytics
{
	/// <summary>
	/// Provides methods for sending analytics events to an end point via the event bus.
	/// </summary>
	public class AnalyticsService
	{
		/// <summary>
		/// Kept so the login account can be looked up through the permanent vault rather than the
		/// transaction vault.
		/// </summary>
		private readonly IApplicationContext applicationContext;
		private readonly IAnalyticsService analyticsService;
		private readonly ILogger logger;

		/// <summary>
		/// Gets the analytics category for all analytical events this service will emit.
		/// </summary>
		public string AnalyticsCategory { get; private set; }

		/// <summary>
		/// Gets the analytics service.
		/// </summary>
		/// <param name="applicationContext"></param>
		/// <param name="analyticsCategory"></param>
		public AnalyticsService(IApplicationContext applicationContext, string analyticsCategory)
		{
			this.applicationContext = applicationContext;
			// Events are sent through the external connector host, built from the same application
			// context.
			this.analyticsService = new ExternalConnectorHostAnalyticsService(applicationContext);

			AnalyticsCategory = analyticsCategory;
			logger = LogManager.GetLogger<AnalyticsService>();
		}


		/// <summary>
		/// Creates an <see cref="AnalyticsEventBuilder"/> object to build an analytics event with.
		/// </summary>
		public AnalyticsEventBuilder CreateEvent(string eventName)
		{
			return AnalyticsEventBuilder.CreateBuilder(analyticsService, eventName, AnalyticsCategory);
		}

		/// <summary>
		/// Creates an <see cref="AnalyticsEventBuilder"/> object to build an analytics event with.
		/// </summary>
		/// <param name="eventName"></param>
		/// <param name="operationContext">Context of the operation that the analytics event is related to.</param>
		/// <returns></returns>
		public AnalyticsEventBuilder CreateEvent(string eventName, Extensibility.Applications.IOperationContext operationContext)
		{
			var builder = CreateEvent(eventName);
			try
			{
				// Everything from here on is best effort: a failure in any lookup is logged at
				// trace level and the event is still returned with only the properties added so
				// far.
				int userId = operationContext.TransactionVault.CurrentLoggedInUserID;
				// The user id is written before the account lookup, so it is still present if that
				// lookup throws.
				builder.WithProperty(AIAnalyticsProperties.UserId, userId.ToString("D"));

				// The lookup goes through the permanent vault, while the user id and licence come
				// from the transaction vault of the calling operation.
				var user = applicationContext.PermanentVault.UserOperations.GetLoginAccountOfUser(userId);

				operationContext.TransactionVault.SessionInfo.LicenseType(out MFLicenseType licenseType, out string licenseTypeName);

				builder.WithProperty(AIAnalyticsProperties.LoginAccountUserDomain, user.DomainName)
					   .WithProperty(AIAnalyticsProperties.LoginAccountUserName, user.UserName)
					   .WithProperty(AIAnalyticsProperties.LoginAccountLicenseType, licenseTypeName);
			}
			catch (Exception ex)
			{
				logger.Trace($"Failed to resolve user identity for analytics event {eventName}. {ex.Message}");
			}

			return builder;
		}
	}
}
