/*
 * Wraps an M-Files LookupsWithMetadata collection as a list of LookupWithMetadataJA items, so it
 * can be edited as JSON configuration with a multi-select lookup editor. LoadApiObject replaces
 * the current contents with one adaptor per source lookup. ToApiObject builds a new API collection
 * by converting each adaptor back with the given vault.
 */
using MFilesAPI;
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;
using System;

namespace CyviRel.BatchProcessor.Models.JsonAdaptor
{
	[Serializable]
	[JsonConfEditor(
		TypeEditor = "multiselectLookups")]
	public class LookupsWithMetadataJA : MFJsonCollectionAdaptor<LookupsWithMetadata, LookupWithMetadataJA, LookupWithMetadata>
	{
		public LookupsWithMetadataJA() : base() { }
		public LookupsWithMetadataJA(LookupsWithMetadata lookups) : base(lookups) { }

		#region MFJsonCollectionAdaptor overrides
		public override void LoadApiObject(LookupsWithMetadata lookups)
		{
			if (lookups == null)
			{
				throw new ArgumentNullException(nameof(lookups));
			}

			// Clearing first makes a second load replace the items rather than append to them.
			this.Clear();
			foreach (LookupWithMetadata lookupWithMetadata in lookups)
			{
				this.Add(new LookupWithMetadataJA(lookupWithMetadata));
			}
		}

		public override LookupsWithMetadata ToApiObject(Vault vault = null)
			=> ToApiObject(vault, false);

		public LookupsWithMetadata ToApiObject(Vault vault, bool negateGroups)
		{
			LookupsWithMetadata apiObject = new LookupsWithMetadataClass();
			foreach (var lookupWithMetadataJA in this)
			{
				// Index -1 appends, so the API collection keeps the adaptor order.
				apiObject.Add(-1, lookupWithMetadataJA.ToApiObject(vault));
			}
			return apiObject;
		}
		#endregion
	}
}
