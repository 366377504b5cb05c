using System;

namespace CyviRel.ServerBackends.Llm.Client.RateLimit
{
	/// <summary>
	/// Class containing the a statistics object.
	/// </summary>
	public class StatsResponse
	{
		/// <summary>
		/// The number of inquiries that have been used this time period.
		/// </summary>
		[Obsolete("Exists for backward compatibility. Will be removed when all the clients are upgraded.")]
		public decimal VaultUsed { get; private set; }

		/// <summary>
		/// The amount of the time period used. Updated when the request is consumed.
		/// </summary>
		[Obsolete("Exists for backward compatibility. Will be removed when all the clients are upgraded.")]
		public decimal UserUsed { get; private set; }

		/// <summary>
		/// Maximum amount of usage in the time period
		/// </summary>
		[Obsolete("Exists for backward compatibility. Will be removed when all the clients are upgraded.")]
		public long VaultMax { get; private set; }

		/// <summary>
		/// Maximum amount of usage in the time period
		/// </summary>
		[Obsolete("Exists for backward compatibility. Will be removed when all the clients are upgraded.")]
		public int UserMax { get; private set; }

		/// <summary>
		/// The subscription id associated with this request
		/// </summary>
		public string SubscriptionId { get; }

		/// <summary>
		/// The number of inquiries that have been used this time period.
		/// </summary>
		public long CurrentInquiryCount { get; }

		/// <summary>
		/// The maximum number of request allowed to be used.
		/// </summary>
		public long MaxInquiryCount { get; }

		/// <summary>
		/// The time this subscription was started.
		/// </summary>
		public DateTime SubscriptionStartDate { get; }

		/// <summary>
		/// The time when the current billing period started. Inquiry counts are reset at the start of this timestamp and you are billed for the inquiries used in the previous period at this time.
		/// </summary>
		public DateTime BillingPeriodStartDate { get; }

		/// <summary>
		/// The next time at which you will be billed for the inquiry use. This is the two days after the end of the usage period.
		/// </summary>
		public DateTime NextBillingPeriodStartDate { get; }

		/// <summary>
		/// The rate limit time period/window. If null there is no maximum amount of calls per time period.
		/// </summary>
		public TimeSpan? TimeWindowPeriod { get; }

		/// <summary>
		/// The maximum number of requests allowed in the time period/
		/// </summary>
		public int? MaxRequestsPerTimePeriod { get; }

		/// <summary>
		/// Constructor for the stats response
		/// </summary>
		/// <param name="subscriptionId">The subscription id associated with this request</param>
		/// <param name="currentInquiryCount">The vault's number of inquiries used in the month</param>
		/// <param name="maxInquiryCount">The vault's maximum amount of inquiries used</param>
		/// <param name="subscriptionStartDate">The time this subscription was started.</param>        
		/// <param name="billingPeriodStartDate">The time when the current billing period started. Inquiry counts are reset at the start of this timestamp and you are billed for the inquiries used in the previous period at this time.</param>
		/// <param name="nextBillingPeriodStartDate">The next time at which you will be billed for the inquiry use. This is the two days after the end of the usage period.</param>
		/// <param name="timeWindowPeriod">The rate limit time period/window. If null there is no maximum amount of calls per time period.</param>
		/// <param name="maxRequestsPerTimePeriod">The maximum number of requests allowed in the time period/</param>
		public StatsResponse(string subscriptionId, long currentInquiryCount, long maxInquiryCount, DateTime subscriptionStartDate, DateTime billingPeriodStartDate, DateTime nextBillingPeriodStartDate, TimeSpan? timeWindowPeriod, int? maxRequestsPerTimePeriod)
		{
			// The new counters are stored as given; the obsolete fields below are derived from the
			// same inputs for older clients.
			SubscriptionId = subscriptionId;
			CurrentInquiryCount = currentInquiryCount;
			MaxInquiryCount = maxInquiryCount;
			SubscriptionStartDate = subscriptionStartDate;
			BillingPeriodStartDate = billingPeriodStartDate;
			NextBillingPeriodStartDate = nextBillingPeriodStartDate;
			TimeWindowPeriod = timeWindowPeriod;
			MaxRequestsPerTimePeriod = maxRequestsPerTimePeriod;

			#region Backwards compatibility code

			decimal vaultMax;
			decimal vaultUsed;

			// A negative count or maximum falls back to a fixed maximum with zero usage, so older
			// clients still see a positive limit.
			if (currentInquiryCount < 0 || maxInquiryCount < 0)
			{
				vaultMax = 250_000m;
				vaultUsed = 0m;
			}
			else
			{
				// Counts are scaled by 1000 for the older fields. For example, 40 used of 250
				// maximum gives vaultUsed 40000 and vaultMax 250000.
				vaultMax = maxInquiryCount * 1_000m;
				vaultUsed = currentInquiryCount * 1_000m;
			}

			// Clamping before the casts keeps large values from overflowing; UserMax saturates at
			// int.MaxValue well before VaultMax would.
			VaultMax = (long)Math.Min(vaultMax, long.MaxValue);
			// The ratio is capped at 1, so 300 used of 250 reports 1. The check is on
			// maxInquiryCount, so a maximum of zero reports 0 instead of dividing by zero.
			VaultUsed = maxInquiryCount != 0 ? Math.Min(vaultUsed / VaultMax, 1m) : 0m;
			UserMax = (int)Math.Min(vaultMax, int.MaxValue);
			// UserUsed divides by the clamped int maximum, so it can differ from VaultUsed only
			// when the scaled maximum exceeds int.MaxValue.
			UserUsed = UserMax != 0 ? Math.Min(vaultUsed / UserMax, 1m) : 0m;

			#endregion
		}
	}
}
