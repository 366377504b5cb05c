using System;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.ServerBackends.RateLimiter.Client {
	/// <summary>
	/// 	Identifies the vault
	/// </summary>
	[DataContract]
	public class Identifier {
		/// <summary>
		/// 	Vault specific protected Subcription ID
		/// </summary>
		[DataMember]
		public string SubscriptionId { get; private set; }

		/// <summary>
		/// 	Vault guid
		/// </summary>
		[DataMember]
		public Guid VaultGuid { get; private set; }

		/// <summary>
		/// 	Create new instance of Identifier
		/// </summary>
		/// <param name="subscriptionId">	Ai Cloud Service protected Subscription Id </param>
		/// <param name="vaultGuid">		Vault Guid </param>
		public Identifier ( string subscriptionId, Guid vaultGuid )
		{
			// Values are stored as given; a null or empty subscription ID is not rejected and
			// yields a string starting with ":" from ToString.
			VaultGuid = vaultGuid;
			SubscriptionId = subscriptionId;
		}

		/// <summary>
		/// 	Get as string
		/// </summary>
		/// <returns> Model as string </returns>
		public override string ToString()
		{
			// Joins with a colon, e.g. "abc:" followed by the guid in default "D" format. Since
			// SubscriptionId may itself contain a colon, splitting this string back on the first
			// colon is not reliable.
			return SubscriptionId + ":" + VaultGuid.ToString();
		}
	}

	/// <summary>
	/// 	Vault statistics from rate limiter
	/// </summary>
	[DataContract]
	public class Statistics {
		/// <summary>
		/// 	Vault specific protected Subcription ID
		/// </summary>
		[DataMember]
		public string SubscriptionId { get; private set; }

		/// <summary>
		/// 	Current inquiry count
		/// </summary>
		[DataMember]
		public long CurrentInquiryCount { get; private set; }

		/// <summary>
		/// 	Maximum allowed inquiries
		/// </summary>
		[DataMember]
		public long MaxInquiryCount { get; private set; }

		/// <summary>
		/// 	Date when subscription was first established
		/// </summary>
		[DataMember]
		public DateTime SubscriptionStartDate { get; private set; }

		/// <summary>
		/// 	Date when current billing period started
		/// </summary>
		[DataMember]
		public DateTime BillingPeriodStartDate { get; private set; }

		/// <summary>
		/// 	Date when next billing period starts
		/// </summary>
		[DataMember]
		public DateTime NextBillingPeriodStartDate { get; private set; }

		/// <summary>
		/// 	Time window period
		/// </summary>
		[DataMember]
		public TimeSpan? TimeWindowPeriod { get; private set; }

		/// <summary>
		/// 	Max requests per <see cref="TimeWindowPeriod" />
		/// </summary>
		[DataMember]
		public int? MaxRequestsPerTimePeriod { get; private set; }

		/// <summary>
		/// 	Create new instance of Statistics
		/// </summary>
		/// <param name="subscriptionId">					Vault specific protected Subcription ID </param>
		/// <param name="currentInquiryCount">				Current inquiry count </param>
		/// <param name="maxInquiryCount">					Maximum allowed inquiries </param>
		/// <param name="subscriptionStartDate">			Date when subscription was first established </param>
		/// <param name="billingPeriodStartDate">			Date when current billing period started </param>
		/// <param name="nextBillingPeriodStartDate">		Date when next billing period starts </param>
		/// <param name="timeWindowPeriod">					Time window period </param>
		/// <param name="maxRequestsPerTimePeriod">			Max requests per <see cref="TimeWindowPeriod" /> </param>
		public Statistics ( string subscriptionId,
							long currentInquiryCount,
							long maxInquiryCount,
							DateTime subscriptionStartDate,
							DateTime billingPeriodStartDate,
							DateTime nextBillingPeriodStartDate,
							TimeSpan? timeWindowPeriod,
							int? maxRequestsPerTimePeriod )
		{
			// No validation is done here: CurrentInquiryCount may exceed MaxInquiryCount, and the
			// dates are not checked for order, so consumers must handle such values themselves.
			SubscriptionId = subscriptionId;
			CurrentInquiryCount = currentInquiryCount;
			MaxInquiryCount = maxInquiryCount;
			SubscriptionStartDate = subscriptionStartDate;
			BillingPeriodStartDate = billingPeriodStartDate;
			NextBillingPeriodStartDate = nextBillingPeriodStartDate;
			// These two are set independently; one may be null while the other has a value, so
			// check both before applying a window limit.
			TimeWindowPeriod = timeWindowPeriod;
			MaxRequestsPerTimePeriod = maxRequestsPerTimePeriod;
		}

		/// <summary>
		/// 	Get default (empty) instance of Statistics
		/// </summary>
		/// <returns> Default instance </returns>
		public static Statistics GetDefault()
		{
			// Sentinel values mark the instance as empty: counts of -1 and DateTime.MinValue dates
			// are never real usage, so callers can test for them instead of null. Both window
			// fields are null, meaning no per-window limit applies.
			return new Statistics("Default", -1, -1, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, null, null);
		}
	}
}
