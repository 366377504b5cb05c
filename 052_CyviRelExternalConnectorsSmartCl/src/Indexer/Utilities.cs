using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer
{
    /// <summary>
    /// Common classifer tasks.
    /// </summary>
    internal sealed class Utilities
	{
		internal static readonly string LastTrained = "lastTrained";

		internal static readonly string LastTrainedDuration = "lastTrainedDuration";

		internal static readonly string ModelStatusKey = "modelStatus";

		internal static SearchConditions GetClassifiableObjectsConditions()
		{

			// The conditions select objects that are not deleted, are single-file objects, and
			// have files.
			SearchConditions sconds = new SearchConditionsClass();
			SearchCondition scond1 = new SearchConditionClass();
			scond1.ConditionType = MFConditionType.MFConditionTypeEqual;
			scond1.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted, null);
			scond1.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
			sconds.Add(-1, scond1);

			SearchCondition scond2 = new SearchConditionClass();
			scond2.ConditionType = MFConditionType.MFConditionTypeEqual;
			scond2.Expression.DataPropertyValuePropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject;
			scond2.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, true);
			sconds.Add(-1, scond2);

			SearchCondition scond3 = new SearchConditionClass();
			scond3.ConditionType = MFConditionType.MFConditionTypeEqual;
			scond3.Expression.SetFileValueExpression(MFFileValueType.MFFileValueTypeHasFiles);
			scond3.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, true);
			sconds.Add(-1, scond3);

			return sconds;
		}

		/// <summary>
		/// Gets the value list items in batching manner in order to achieve maxNumberOfItemsToRetrieve.
		/// </summary>
		/// <param name="vault">The vault.</param>
		/// <param name="valueListId">The value list identifier.</param>
		/// <param name="batchSize">The batch size</param>
		/// <param name="maxNumberOfItemsToRetrieve">The maximum number of items to retrieve.</param>
		/// <param name="searchConditions">Optional search conditions to narrow the list of returned value list items.</param>
		/// <param name="loggingContext">An optional logging context to add to the logs.</param>
		/// <returns>
		/// The value list items.
		/// </returns>
		internal static List<ValueListItem> GetValueListItemsInBatchingManner(IVault vault, int valueListId, uint batchSize, uint maxNumberOfItemsToRetrieve, ILoggingContext loggingContext, SearchConditions searchConditions = null, CancellationToken cancellationToken = default)
		{
			// A limit of zero returns an empty list without calling the vault.
			if (maxNumberOfItemsToRetrieve == 0)
			{
				return new List<ValueListItem>();
			}

			List<ValueListItem> valueListItems = new List<ValueListItem>();

			uint biggestIdInPreviousBatch = 0;
			uint biggestId = 0;

			bool noMoreBatches = false;
			bool canUseSearchConditions = searchConditions is object && CanSearchConditionsBeUsed(vault);
			do
			{
				cancellationToken.ThrowIfCancellationRequested();

				// The last batch is cut down so the total never exceeds the limit, for example
				// 2001 - 1001 = 1000 for the second batch.
				if (valueListItems.Count + (long)batchSize > maxNumberOfItemsToRetrieve)
				{
					// If the limit is already reached, this sets batchSize to 0 and the loop ends
					// with no further vault call.
					batchSize = maxNumberOfItemsToRetrieve - (uint)valueListItems.Count;
				}

				ValueListItems items = null;
				if (batchSize > 0)
				{

					if (canUseSearchConditions)
					{
						items = VaultOperationsApiExecuter.Execute<ValueListItems>(() =>
							vault.ValueListItemOperations.GetReferencedValueListItemsInIdOrder(valueListId, biggestIdInPreviousBatch, batchSize, searchConditions),
							loggingContext,
							cancellationToken);
					}
					else
					{
						// No conditions, get everything.
						items = VaultOperationsApiExecuter.Execute<ValueListItems>(() =>
							vault.ValueListItemOperations.GetValueListItemsInIdOrder(valueListId, biggestIdInPreviousBatch, batchSize),
							loggingContext,
							cancellationToken);
					}

					// Could be duplicates returned, so use a hash to avoid actions for duplicates.
					var valueListItemHash = new HashSet<int>();
					foreach (ValueListItem item in items)
					{
						if (valueListItemHash.Add(item.ID))
							valueListItems.Add(item);
					}

					if (valueListItems.Any())
					{
						// This relies on the calls returning items in ID order, so the last item
						// has the highest ID and the next batch starts after it.
						biggestId = (uint)valueListItems.Last().ID;
					}
				}

				//Ending the loop early if:
				//1. No more items were returned from range query
				//2. The biggestId has not increased between iterations -> we are at the end of the list
				//3. or we have reached the maxNumberOfItemsToRetrieve

				if ((items is object && items.Count == 0) || items == null || biggestIdInPreviousBatch == biggestId || (valueListItems.Count >= maxNumberOfItemsToRetrieve))
				{
					noMoreBatches = true;
				}
				else
				{
					biggestIdInPreviousBatch = biggestId;
				}

			} while (!noMoreBatches);

			// For the built-in classes list, the item with ID 0 is appended if it is missing, so
			// the result can hold one more item than the limit.
			if (valueListId == (int)MFBuiltInValueList.MFBuiltInValueListClasses)
			{
				if (!valueListItems.Exists(v => v.ID == 0))
				{
					var valueListNone = VaultOperationsApiExecuter.Execute<ValueListItem>(() =>
						vault.ValueListItemOperations.GetValueListItemByID(valueListId, 0),
						loggingContext,
						cancellationToken);

					valueListItems.Add(valueListNone);
				}
			}

			return valueListItems;
		}

		private static bool CanSearchConditionsBeUsed(IVault vault)
		{
			try
			{
				// Any failure while checking server capabilities is treated as unsupported, and
				// the search falls back to reading all items.
				return AreSearchReferencedValueListItemsSupported(vault);
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static bool AreSearchReferencedValueListItemsSupported(IVault vault)
		{
			return vault.SessionInfo.ServerVaultCapabilities.SearchReferencedValueListItemsSupported;
		}

		/// <summary>
		/// Gets the last trained DateTime from NVS
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		internal static DateTime? 
			GetLastTrainingTimestamp(Vault vault, string type, ILoggingContext loggingContext,  string instanceId = null)
		{
			DateTime? lastTrained = null;
			NamedValues namedValues = VaultOperationsApiExecuter.Execute<NamedValues>(() =>
				vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFAppNamedValues, type), loggingContext);

			// With an instance id the key is "<instanceId>.lastTrained"; without one the plain key
			// is used.
			var key = instanceId == null ? LastTrained : $"{instanceId}.{LastTrained}";
			if (namedValues is object && namedValues.Contains(key))
			{
				// The stored string must match the format exactly, for example 2024 style
				// "yyyyMMddHHmmssffff" with 18 digits, or ParseExact throws.
				lastTrained = DateTime.ParseExact((namedValues[key] as string), "yyyyMMddHHmmssffff", CultureInfo.CurrentCulture);
			}
			return lastTrained;
		}

		/// <summary>
		/// Gets the last training duration from the NVS
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="type"></param>
		/// <param name="instanceId"></param>
		/// <returns></returns>
		internal static long? 
			GetLastTrainingDuration(Vault vault, string type, 
					ILoggingContext loggingContext, string instanceId = null)
		{
			long? lastTrainDuration = null;
			NamedValues namedValues = VaultOperationsApiExecuter.Execute<NamedValues>(() =>
				vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFAppNamedValues, type), loggingContext);

			var key = instanceId == null ? LastTrainedDuration : $"{instanceId}.{LastTrainedDuration}";
			if (namedValues is object && namedValues.Contains(key))
			{
				// A stored value that is not numeric makes long.Parse throw to the caller.
				lastTrainDuration = long.Parse((namedValues[key] as string));
			}

			return lastTrainDuration;
		}

		/// <summary>
		/// Gets the DashboardModelStatus from the NVS
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="type"></param>
		/// <param name="instanceId"></param>
		/// <returns></returns>
		internal static DashboardModelStatus GetModelStatus(Vault vault, string type, ILoggingContext loggingContext, string instanceId)
		{
			DashboardModelStatus modelStatus = null;
			NamedValues namedValues = VaultOperationsApiExecuter.Execute<NamedValues>(() =>
				vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFAppNamedValues, type), loggingContext);

			var key = instanceId == null ? ModelStatusKey : $"{instanceId}.{ModelStatusKey}";
			if (namedValues is object && namedValues.Contains(key))
			{
				modelStatus = JsonConvert.DeserializeObject<DashboardModelStatus>(namedValues[key] as string);
			}
			return modelStatus;
		}

		/// <summary>
		/// Retuns a user-friendly time span
		/// </summary>
		/// <param name="span">The time span to calculate</param>
		/// <returns>
		/// The humanized time span.
		/// </returns>
		internal static string GetHumanizedTimeSpan(TimeSpan span)
		{
			List<string> values = new List<string>();

			if (span.Days > 0)
			{
				// Only non-zero parts are listed, so 1 day and 5 seconds gives "1 day and 5
				// seconds".
				values.Add(string.Format("{0} {1}", span.Days, (span.Days > 1) ? "days" : "day"));
			}
			if (span.Hours > 0)
			{
				values.Add(string.Format("{0} {1}", span.Hours, (span.Hours > 1) ? "hours" : "hour"));
			}
			if (span.Minutes > 0)
			{
				values.Add(string.Format("{0} {1}", span.Minutes, (span.Minutes > 1) ? "minutes" : "minute"));
			}
			if (span.Seconds > 0)
			{
				values.Add(string.Format("{0} {1}", span.Seconds, (span.Seconds > 1) ? "seconds" : "second"));
			}

			// Milliseconds are shown only when the span has no whole seconds, for example 0.25 s
			// gives "250 milliseconds".
			if (values.Count == 0)
			{
				// Handle local case were time to train is less than a second
				if (span.Milliseconds > 0)
				{
					values.Add(string.Format("{0} {1}", span.Milliseconds, (span.Milliseconds > 1) ? "milliseconds" : "millisecond"));
				}
				else
				{
					values.Add("0 seconds");
				}
			}

			var sb = new StringBuilder();
			var len = values.Count;
			// Parts are joined with commas and " and " before the last one: "1 hour, 2 minutes and
			// 3 seconds".
			if (len > 1)
			{
				for (var i = 0; i < len; i++)
				{
					sb.Append(values[i]);
					if (i == len - 2)
						sb.Append(" and ");
					else if (i < len - 2)
						sb.Append(", ");
				}
			}
			else
			{
				sb.Append(values[0]);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Normalize the configured endpoint url.
		/// </summary>
		/// <param name="configuredEndpoint"></param>
		/// <returns></returns>
		internal static string ResolveClassifierEndpoint(string configuredEndpoint)
		{
			string response = configuredEndpoint;

			if (string.IsNullOrWhiteSpace(response))
			{
				return response;
			}
			

			if (configuredEndpoint.EndsWith("/classifier") == false)
			{
				if (configuredEndpoint.EndsWith("/") == false)
				{
					response += "/";
				}
				response += "classifier";
			}
			

			return response;
		}
	}
}
