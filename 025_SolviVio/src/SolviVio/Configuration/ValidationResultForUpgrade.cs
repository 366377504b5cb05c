using System.Collections.Generic;
using MFilesAPI;

namespace SolviVio.Configuration
{
	/// <summary>
	/// Collects every referenced metadata element without judging it, so that upgrade code can act
	/// on the full list.
	/// </summary>
	public class ValidationResultForUpgrade: ValidationResultBase
	{
		/// <summary>
		/// Constructs an object used for tracking metadata elements during configuration validation.
		/// </summary>
		public ValidationResultForUpgrade()

		{
			this.MetadataElements = new List<MetadataItemParams>();
		}

		/// <summary>
		/// List of metadata elements that were encountered during configuration validation.
		/// </summary>
		public List<MetadataItemParams> MetadataElements { get; private set; }

		public struct MetadataItemParams
		{
			public MFMetadataStructureItem itemType;
			public MFIdentifier identifier;
			public string moduleConfigId;
			public bool wasMissing;
			public bool optional;
		};

		/// <summary>
		/// Object references are recorded as value list items that were present and required. A
		/// null identifier is skipped.
		/// </summary>
		public override void MarkObjectRef(IConfiguration configuration, MFIdentifier identifier)
		{
			if (identifier == null)
			{
				return;
			}

            MetadataItemParams item;
            item.itemType = MFMetadataStructureItem.MFMetadataStructureItemValueListItem;
            item.identifier = identifier;
            // ConfigurationId is stored as is here, with no namespace fallback, so it may be null
            // or empty.
            item.moduleConfigId = configuration.ConfigurationId;
            item.wasMissing = false;
            item.optional = false;

			MetadataElements.Add(item);
		}


		/// <summary>
		/// Method to record information about an element that was expected to be in the vault but is not.
		/// </summary>
		/// <param name="configuration">Configuration element being checked for in validation.</param>
		/// <param name="element">The element being checked for it's existence.</param>
		/// <param name="metadataStructureItem">The type of element being checked for.</param>
		/// <param name="required">If the element was required for validity of the configuration element, or is optional.</param>
		/// <param name="validate">If we are at least validating the configuration at this point, if false we might just be
		/// collecting metadata items.</param>
		protected override void MissingItemAction(IConfiguration configuration, MFIdentifier element, MFMetadataStructureItem metadataStructureItem, bool required, bool validate)
		{
			// Null elements are skipped, so the list never holds an entry without an identifier.
			if (element == null)
			{
				return;
			}

            MetadataItemParams item;
            item.itemType = metadataStructureItem;
            item.identifier = element;
            item.moduleConfigId = configuration.ConfigurationId;
            item.wasMissing = true;
            // Optional is the inverse of required. The validate flag is ignored, because elements
            // are collected even when validation is off.
            item.optional = !required;

            MetadataElements.Add(item); 
		}

		/// <summary>
		/// Method to record information about an element that was expected to be in the vault and is.
		/// </summary>
		/// <param name="configuration">Configuration element being checked for in validation.</param>
		/// <param name="element">The element being checked for it's existence.</param>
		/// <param name="metadataStructureItem">The type of element being checked for.</param>
		/// <param name="required">If the element was required for validity of the configuration element, or is optional.</param>
		/// <param name="validate">If we are at least validating the configuration at this point, if false we might just be
		/// collecting metadata items.</param>
		protected override void FoundItemAction(IConfiguration configuration, MFIdentifier element, MFMetadataStructureItem metadataStructureItem, bool required, bool validate)
		{
			if (element == null)
			{
				return;
			}

            MetadataItemParams item;
            item.itemType = metadataStructureItem;
            item.identifier = element;
            item.moduleConfigId = configuration.ConfigurationId;
            item.wasMissing = false;
            item.optional = !required;

			MetadataElements.Add(item);
		}
	}
}
