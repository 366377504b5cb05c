using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Common.Declaration;
using CyviRel.Extensibility.Framework.ExternalObjectTypes;
using SolviVio.Configuration;

namespace CyviRel.Extensibility.Framework.Utilities
{
	/// <summary>
	/// Supports caching and retrieval of <see cref="ValidationFinding"/>s.
	/// </summary>
	public class ValidationFindingCache<TConfig> where TConfig : class, CyviRel.Extensibility.Framework.Applications.IInstanceConfiguration, new()
	{
		/// <summary>
		/// Clock used for expiry checks, swappable so expiry can be driven without waiting on real
		/// time. Scheduling of cleanups still reads DateTime.Now directly.
		/// </summary>
		internal Func<DateTime> Now { get; set; } = () => DateTime.Now;

		/// <summary>
		/// Contains entries indexed by a combination of Metadata structure *version*, config JSON length and MD5 hash.
		/// </summary>
		private readonly Dictionary<Tuple<int, int, string>, Entry> entries = new Dictionary<Tuple<int, int, string>, Entry>();

		/// <summary>
		/// Guards only nextCleanup; the entries dictionary is locked on itself, so the two locks
		/// never nest.
		/// </summary>
		private object cleanupLock = new object();

		private DateTime nextCleanup;

		/// <summary>
		/// A new entry has Expires at DateTime.MinValue, so it counts as expired and is filled on
		/// first use.
		/// </summary>
		private class Entry
		{
			public bool IsExpiredAt(DateTime now)
			{
				// Strict comparison: an entry whose expiry equals now is still served.
				return Expires < now;
			}

			public DateTime Expires { get; set; }
			/// <summary>
			/// Highest metadata structure version this entry may survive; a cleanup run with a
			/// newer version drops it.
			/// </summary>
			public int MaxVersion { get; set; }
			public List<ValidationFinding> Findings { get; set; }
		}

		private string CalculateConfigHash(string configJson)
		{
			using (var md5 = MD5.Create())
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(configJson))).Replace("-", ""); // Using "-" to remove the hash separators. Just to make this a bit smaller.
		}

		/// <summary>
		/// Throttles cleanup to at most one background run per minute. Callers here pass no
		/// version, so only expired entries are removed by these runs.
		/// </summary>
		private void ScheduleCleanUp(int? mdsVer = null)
		{
			lock (cleanupLock)
			{
				// Completely skip, if dateTime is not due.
				if (nextCleanup > DateTime.Now)
					return;

				// Runs off the request thread; CleanUp takes the entries lock itself, so a request
				// may wait briefly for it.
				Task.Run(() => CleanUp(mdsVer));

				nextCleanup = DateTime.Now.AddMinutes(1);
			}
		}

		/// <summary>
		/// Keys are collected first because removing from a Dictionary while enumerating it throws.
		/// </summary>
		private void CleanUp(int? mdsVer)
		{
			lock (entries)
			{
				var keysToRemove = new List<Tuple<int, int, string>>();
				var now = Now();
				foreach (var item in entries)
				{
					if (item.Value.IsExpiredAt(now))
					{
						keysToRemove.Add(item.Key);
						continue;
					}

					// With a version of 12 and MaxVersion 10 (created at 8 with a limit of 2), the
					// entry is removed even if not yet expired.
					if (mdsVer.HasValue && mdsVer > item.Value.MaxVersion)
						keysToRemove.Add(item.Key);
				}

				foreach (var key in keysToRemove)
					entries.Remove(key);
			}
		}


		/// <summary>
		/// Gets <see cref="ValidationFinding"/>s, either freshly calculataed or from cache - based on the evaluation of cache settings
		/// defined in the <paramref name="config"/>.
		/// </summary>
		/// <param name="operationContext">The operation context of the incoming request.</param>
		/// <param name="instance">The name of the instance which should be set to cache.</param>
		/// <param name="configJson">The JSON-representation of the <paramref name="config"/>.</param>
		/// <param name="config">The instance configuration for the <paramref name="instance"/>.</param>
		/// <param name="validator">A function to use to re-evaluate the <see cref="ValidationFinding"/>s, if the cache is not valid or cache settings does not allow use of caching.</param>
		/// <returns>Returns new or cached <see cref="ValidationFinding"/>s.</returns>
		public List<ValidationFinding> GetFindings(IOperationContext operationContext, string instance, string configJson, TConfig config, Func<List<ValidationFinding>> validator)
		{
			return GetFindings(operationContext, instance, configJson, config, validator, () => null);
		}

		/// <summary>
		/// Gets <see cref="ValidationFinding"/>s, either freshly calculataed or from cache - based on the evaluation of cache settings
		/// defined in the <paramref name="config"/>.
		/// </summary>
		/// <param name="operationContext">The operation context of the incoming request.</param>
		/// <param name="instance">The name of the instance which should be set to cache.</param>
		/// <param name="configJson">The JSON-representation of the <paramref name="config"/>.</param>
		/// <param name="config">The instance configuration for the <paramref name="instance"/>.</param>
		/// <param name="validator">A function to use to re-evaluate the <see cref="ValidationFinding"/>s, if the cache is not valid or cache settings does not allow use of caching.</param>
		/// <param name="errorFindingsMaxAge">A function to use to evaluate max age of cache for instances with findigs of <see cref="ValidationFindingType.Warning"/> or <see cref="ValidationFindingType.Error"/>.
		/// Overrides max age defined <paramref name="config"/> if given <see cref="TimeSpan"/> is lower than the one defined in the <paramref name="config"/>.</param>
		public List<ValidationFinding> GetFindings(IOperationContext operationContext, string instance, string configJson, TConfig config, Func<List<ValidationFinding>> validator, Func<TimeSpan?> errorFindingsMaxAge)
		{
			ValidationFindingCacheOptions settings = null;

			if (config is ExternalObjectTypeConfiguration eoTypeConfig)
			{
				// Only external object type configurations carry cache options; a missing options
				// object gets the defaults, while other configurations are never cached.
				settings = eoTypeConfig.ValidationFindingCacheOptions ?? new ValidationFindingCacheOptions();
			}

			if (settings == null || !settings.Enabled)
			{
				ScheduleCleanUp();
				return validator();
			}

			var mdsVer = operationContext.GetMetadataStructureVersionId();
			var hash = CalculateConfigHash(configJson);

			// Length sits beside the MD5 so that two different JSON strings must match on both to
			// share an entry.
			var key = new Tuple<int, int, string>(mdsVer, configJson.Length, hash);

			Entry entry;
			lock (entries)
			{
				// Entries are created empty under the dictionary lock, so concurrent requests for
				// the same key share one entry and the validation below runs at most once per
				// expiry.
				if (!entries.TryGetValue(key, out entry))
				{
					entry = new Entry();
					entries[key] = entry;

					// Each entry's "MaxVersion" should be the current version plus the historical versions limit.
					entry.MaxVersion = mdsVer + settings.MaxHistoricalVersions;
				}
			}

			List<ValidationFinding> findings;
			// Locking the entry rather than the dictionary lets different configurations validate
			// in parallel.
			lock (entry)
			{
				if (entry.IsExpiredAt(Now()))
				{
					entry.Findings = validator();
		
					// Using max age for error cases, if findings contains error findings and error findings override value
					// is lower than global configuration value.
					entry.Expires = Now().Add(GetMaxAge(settings, entry.Findings, errorFindingsMaxAge));
				}

				findings = entry.Findings;
			}

			ScheduleCleanUp();
			return findings;
		}

		private static TimeSpan GetMaxAge(ValidationFindingCacheOptions settings, List<ValidationFinding> findings, Func<TimeSpan?> errorFindingsMaxAge)
		{
			var maxAge = TimeSpan.FromSeconds(settings.MaxAgeInSeconds);

			// A null or all-clean result always uses the configured age; the override is consulted
			// only when a warning or error is present.
			if (findings == null || !findings.Any(f => f.Type == ValidationFindingType.Error || f.Type == ValidationFindingType.Warning))
				return maxAge;

			var errorVfMaxAge = errorFindingsMaxAge();

			// The override can only shorten the age, never extend it. For example, 600 s
			// configured and a 60 s override give 60 s; a 900 s override keeps 600 s.
			if (errorVfMaxAge.HasValue && errorVfMaxAge.Value < maxAge)
				return errorVfMaxAge.Value;

			return maxAge;
		}


	}
}
