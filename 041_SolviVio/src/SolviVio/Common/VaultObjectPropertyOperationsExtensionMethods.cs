using System;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Contains each public 'PropertyOperations-related' extension method for VaultObjectPropertyOperations.
	/// </summary>
	public static class VaultObjectPropertyOperationsExtensionMethods
	{
		/// <summary>
		/// Returns property values for multiple objects with multiple separate requests.
		/// </summary>
		/// <param name="ops"><see cref="VaultObjectPropertyOperations"/> whose function is called once per batch.</param>
		/// <param name="objVers">An <see cref="ObjVers"/> list of the object versions whose properties are retrieved.</param>
		/// <param name="maxBatchSize">An integer that specifies the maximum number of objects requested in a single request.</param>
		/// <returns>An array of <see cref="PropertyValues"/> objects, one for each object version, in the order of the input.</returns>
		/// <remarks>
		/// The objects are requested in groups of at most <paramref name="maxBatchSize"/> objects.
		/// </remarks>
		public static PropertyValues[] GetPropertiesOfMultipleObjectsInBatches(
			this VaultObjectPropertyOperations ops,
			ObjVers objVers, int maxBatchSize = 500
		)
		{
			// This should contain all object ID results after retrieving all batches.
			PropertyValues[] results = new PropertyValues[objVers.Count];
			// Next free slot in results. Both branches fill it in input order, so entry n matches
			// input version n only if each call returns one item per requested version, in order.
			int resultInsertIndex = 0;

			// Only one batch necessary? No loops are needed to send multiple batch group property retrievals.
			if (objVers.Count <= maxBatchSize)
			{
				// Retrieve a single batch property list of objects' properties.
				foreach (PropertyValues item in ops.GetPropertiesOfMultipleObjects(objVers))
				{
					// Small inputs go in one request. An empty input makes no entries and returns
					// an empty array.
					results[resultInsertIndex++] = item;
				}
			}
			else
			{
				// The object count exceeds maxBatchSize, so the objects are requested in groups.
				// Division is used to always round up the last object ID group, so when for instance 1234 divided by
				// 500 is 2.468 and it will be ceiling-cast into 3, so that groups Group 1 = 1-500, Group 2 = 501-1000
				// and the last Group 3 = 1001-1234 are sent.
				for (int highValue = ((objVers.Count - 1) / maxBatchSize) + 1, batchIndex = 0; batchIndex < highValue; batchIndex++)
				{
					// A fresh collection per batch. Each request carries only that batch's
					// versions.
					ObjVers localObjectIDGroup = new ObjVersClass();
					// Zero-based position of the first version in this batch. For example, with a
					// batch size of 500, batch 2 starts at 1000.
					int lowValue = maxBatchSize * batchIndex;
					int 
						// Make sure the last group does not exceed the object count.
						groupLength = Math.Min(
							maxBatchSize,
							// The last group may be shorter than the previous ones.
							(objVers.Count - lowValue)),
						groupLengthPlusLowValue = lowValue + groupLength;

					// Copies the versions at positions lowValue to groupLengthPlusLowValue - 1
					// into the batch. With 1234 versions, the last batch covers positions 1000 to
					// 1233.
					for (int i = lowValue; i < groupLengthPlusLowValue; i++)
					{
						// The source collection is indexed from 1, so zero-based position i is
						// read at i + 1. Passing -1 appends the item at the end of the batch.
						localObjectIDGroup.Add(-1, objVers[i + 1]);
					}

					// Retrieve the properties of the current group.
					foreach (PropertyValues item in ops.GetPropertiesOfMultipleObjects(localObjectIDGroup))
					{
						// Batches run in order, so appending continues the input order across
						// batches.
						results[resultInsertIndex++] = item;
					}
				}
			}

			// Every entry is set once the last batch has been copied, as long as each request
			// returned one result per version.
			return results;
		}
	}
}
