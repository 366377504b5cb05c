using MFilesAPI;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SolviVio.Common
{
	public static class VaultObjectOperationsExtensionMethods
	{
		/// <summary>
		/// Gets many batches of object versions with all properties. 
		/// </summary>
		/// <param name="ops">Reference to VaultObjectOperations</param>
		/// <param name="objVers">Reference to the ObjVers list of the objects that are wanted to be retreived</param>
		/// <param name="latestVersion"> Boolean to specify if to get the latest version of the object. True = latest, false = latest local.
		/// In a case where the OV is an non-checked out version (checkedOutTo = -1) then no difference in results (always latest version).
		/// In case where the OV is a checked out version, then the method gets only the latest local version,
		/// which might be older than the latest version available in the Vault.</param>
		/// <param name="allowCheckedOut"> Boolean to specify whether checked-out objects are allowed.</param>
		/// <param name="allowMissing"> Boolean to specify whether missing objects are allowed.</param>
		/// <param name="updateFromServer"> Boolean to specify if to update the objects from server or
		/// use the latest objectversion in cache.</param>
		/// <param name="maxBatchSize">Maximum size of the batch. By default 500.</param>
		/// <returns>The object version and properties of the object versions you are getting</returns>
		public static ObjectVersionAndPropertiesOfMultipleObjects GetObjectVersionAndPropertiesOfMultipleObjectsInBatches(this VaultObjectOperations ops, ObjVers objVers, bool latestVersion, bool allowCheckedOut, bool allowMissing, bool updateFromServer = false, int maxBatchSize = 500)
		{
			// Inputs up to maxBatchSize, including an empty list, take a single server call
			// unchanged.
			if (objVers.Count <= maxBatchSize)
			{
				return ops.GetObjectVersionAndPropertiesOfMultipleObjects(objVers, latestVersion, allowCheckedOut, allowMissing, updateFromServer);
			}

			ObjectVersionAndPropertiesOfMultipleObjects results = null;

			// Each batch is appended as it fills, so the first one always exists before the loop
			// starts.
			var batchesToProcess = new HashSet<ObjVers>();
			ObjVers currentBatch = new ObjVersClass();
			batchesToProcess.Add(currentBatch);
			var currentBatchRemainder = maxBatchSize;
			// separate the collection to batches
			foreach (ObjVer objver in objVers)
			{
				// Starts a new batch only when the next item arrives. A count that is an exact
				// multiple of maxBatchSize therefore never leaves an empty trailing batch. For
				// example, 1000 items with a size of 500 give exactly two batches.
				if(currentBatchRemainder == 0)
                {
					currentBatchRemainder = maxBatchSize;
					currentBatch = new ObjVersClass();
					batchesToProcess.Add(currentBatch);
                }
				// Each batch holds at most maxBatchSize items. For example, 1200 items become
				// batches of 500, 500 and 200, which means three server calls.
				currentBatch.Add(-1, objver);
				currentBatchRemainder--;
			}

			// get object batches and combine them
			foreach (var batch in batchesToProcess)
			{
				// The flags apply to every batch alike. A failure in any batch throws, and results
				// from earlier batches are not returned.
				var retrievedBatch = ops.GetObjectVersionAndPropertiesOfMultipleObjects(batch, latestVersion, allowCheckedOut, allowMissing, updateFromServer);
				if (results == null)
				{
					// The first batch's returned collection becomes the result, and later batches
					// are appended into it.
					results = retrievedBatch;
				}
				else
				{
					foreach (ObjectVersionAndProperties objProps in retrievedBatch)
					{
						results.Add(-1, objProps);
					}
				}
			}

			return results;
		}
	}
}
