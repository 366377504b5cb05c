using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using MFilesAPI;
using Xunit;

namespace SharePoint.Tests
{
	/// <summary>
	/// The engine's throttling: cool-down from SharePoint's rate-limit headers or the internal quota,
	/// thresholds, and the per-tenant settings an administrator keeps in named-value storage.
	/// </summary>
	public class ThrottlingTests
	{
		static Limits LimitsOf( RateLimitType type, int limit = 100 ) =>
			new Limits( new TenantRateLimitSettings { RateLimitLimitType = type, RateLimitLimit = limit, RateLimitLimitResetTime = 60 } );

		[Fact]
		public void CoolDownFollowsTheRemainingSharePointQuota()
		{
			var limits = LimitsOf( RateLimitType.Combined );
			limits.SetCooldownPeriod( 0, 600, 150, 40 );
			Assert.Equal( 5, limits.CoolDownPeriod );
			limits.SetCooldownPeriod( 0, 600, 12, 40 );
			Assert.Equal( 60, limits.CoolDownPeriod );
			limits.SetCooldownPeriod( 0, 600, 0, 40 );
			Assert.Equal( 40, limits.CoolDownPeriod );
			limits.SetCooldownPeriod( 0, 600, 599, 40 );
			Assert.Equal( 0, limits.CoolDownPeriod );
			// A requested cool-down (Retry-After) wins over the headers.
			limits.SetCooldownPeriod( 7, 600, 599, 40 );
			Assert.Equal( 7, limits.CoolDownPeriod );
			// Adaptive throttling needs the headers; without them nothing waits.
			var adaptive = LimitsOf( RateLimitType.Adaptive );
			adaptive.SetCooldownPeriod( 0 , -1, -1, -1 );
			Assert.Equal( 0, adaptive.CoolDownPeriod );
		}

		/// <summary>A directory service that throttles its first request for a second.</summary>
		class ThrottlingOnce : HttpMessageHandler
		{
			int sent;
			protected override Task<HttpResponseMessage> SendAsync( HttpRequestMessage request, CancellationToken cancellationToken )
			{
				var response = new HttpResponseMessage( this.sent++ == 0 ? (HttpStatusCode)429 : HttpStatusCode.OK ) { RequestMessage = request };
				if( this.sent == 1 )
					response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue( TimeSpan.FromSeconds( 1 ) );
				return Task.FromResult( response );
			}
		}

		[Fact]
		public void AThrottledDirectoryRequestIsRetriedAfterTheWaitItAsksFor()
		{
			var client = new HttpClient( new RateLimitHandler( new RateLimiter( new TenantRateLimitSettings(), null ), new ThrottlingOnce() ) );
			var watch = Stopwatch.StartNew();
			Assert.Equal( HttpStatusCode.OK, client.GetAsync( "http://graph.example/v1.0/users" ).Result.StatusCode );
			Assert.True( watch.Elapsed >= TimeSpan.FromSeconds( 0.9 ), $"retried after {watch.Elapsed}" );
		}

		[Fact]
		public void InternalQuotaIsEatenPerServiceUntilTheResetTime()
		{
			var limits = LimitsOf( RateLimitType.Internal, 10 );
			limits.EatInternalQuota( Limits.Service.SharePointService );
			Assert.Equal( 5, limits.InternalRateLimitRemaining );
			limits.EatInternalQuota( Limits.Service.Unknown );
			Assert.Equal( 5, limits.InternalRateLimitRemaining );
			limits.EatInternalQuota( Limits.Service.GraphIdentityAndAccessService );
			limits.EatInternalQuota( Limits.Service.GraphIdentityAndAccessService );
			Assert.Equal( -1, limits.InternalRateLimitRemaining );
			limits.SetCooldownPeriod( 0, -1, -1, -1 );
			Assert.Equal( 60, limits.CoolDownPeriod );
		}

		[Fact]
		public void ThresholdsMustCoverZeroToHundredWithoutGaps()
		{
			RateLimitThreshold Threshold( int end, int start, int cooldown ) =>
				new RateLimitThreshold( new RateLimitThresholdPercentageInterval { Start = start, End = end }, cooldown );
			var settings = new UserRateLimitSettings();
			Assert.True( settings.ValidateThresholds() );
			settings.RateLimitThresholds = new List<RateLimitThreshold> { Threshold( 50, 100, 0 ), Threshold( 0, 50, 9 ) };
			Assert.True( settings.ValidateThresholds() );
			settings.RateLimitThresholds = new List<RateLimitThreshold> { Threshold( 60, 100, 0 ), Threshold( 0, 50, 9 ) };
			Assert.False( settings.ValidateThresholds() );
			settings.RateLimitThresholds = new List<RateLimitThreshold> { Threshold( 0, 90, 9 ) };
			Assert.False( settings.ValidateThresholds() );
		}

		[Fact]
		public void TenantSettingsFromNamedValueStorageApplyToNewLimiters()
		{
			var vault = new Vault();
			var values = new NamedValues();
			values[ "globalRateLimitSettings" ] =
				"{\"globalRateLimitSettings\":{" +
				"\"fabrikam\":{\"tenantRateLimit\":{\"rateLimit\":300,\"rateLimitResetTime\":30},\"userRateLimit\":{\"rateLimit\":20}}," +
				"\"broken\":{\"tenantRateLimit\":{\"rateLimit\":300,\"ratelimitThersholds\":[{\"percentage\":{\"start\":100,\"end\":50},\"cooldown\":0}]}}}}";
			vault.NamedValueStorageOperations.SetNamedValues( MFNamedValueType.MFNamedValueTypeNone, "M-Files.SharePointOnline", values );

			RateLimiterGlobalStorage.ReadRateLimitSettingsFromNVS( vault.NamedValueStorageOperations );

			var tenant = (RateLimiter)RateLimiterGlobalStorage.GetRateLimiter( RateLimiterTenantStorage.TenantWideRateLimiterId, "fabrikam" );
			Assert.Equal( 300, tenant.Limits.RateLimitSettings.RateLimitLimit );
			Assert.Equal( 30, tenant.Limits.RateLimitSettings.RateLimitLimitResetTime );
			var user = (RateLimiter)RateLimiterGlobalStorage.GetRateLimiter( "someone@fabrikam.com", "fabrikam" );
			Assert.Equal( 20, user.Limits.RateLimitSettings.RateLimitLimit );
			// A tenant whose thresholds leave a gap is refused and keeps the defaults.
			var broken = (RateLimiter)RateLimiterGlobalStorage.GetRateLimiter( RateLimiterTenantStorage.TenantWideRateLimiterId, "broken" );
			Assert.Equal( 1200, broken.Limits.RateLimitSettings.RateLimitLimit );
		}
	}
}
