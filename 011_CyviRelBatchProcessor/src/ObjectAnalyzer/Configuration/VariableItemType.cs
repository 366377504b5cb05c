using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
	/// <summary>
	/// Selects the type of variable item.
	/// </summary>
	[DataContract, Serializable]
	public enum VariableItemType
	{
		/// <summary>
		/// Empty item.
		/// </summary>
		[JsonConfEditor( Label = "Empty" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
		Empty,
		/// <summary>
		/// Hardcoded item value.
		/// </summary>
		[JsonConfEditor( Label = "Static Value" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
		StaticValue,
		/// <summary>
		/// Object's Property Value
		/// </summary>
		[JsonConfEditor( Label = "Object's Property Value" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
		ObjectPropertyValue,
		/// <summary>
		/// Request Values From Other Service.
		/// </summary>
		[JsonConfEditor( Label = "Value from Other Service" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
		RequestedValuesFromOtherService,
		/// <summary>
		/// Custom Information Extraction Rules Specified Locally.
		/// </summary>
		[JsonConfEditor( Label = "Local Custom Rule" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
		CustomInformationExtractionRulesSpecifiedLocally,
		/// <summary>
		/// Property Filter.
		/// </summary>
		[JsonConfEditor( Label = "Property Filter" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
		PropertyFilter
	}
}
