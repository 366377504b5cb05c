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
		[Security( ChangeBy = SecurityAttribute.UserLevel.Admin )]
		Empty,
		/// <summary>
		/// Hardcoded item value.
		/// </summary>
		[JsonConfEditor( Label = "Static Value" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.Admin )]
		StaticValue,
		/// <summary>
		/// Object's Property Value
		/// </summary>
		[JsonConfEditor( Label = "Object's Property Value" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.Admin )]
		ObjectPropertyValue,
		/// <summary>
		/// Request Values From Other Service.
		/// </summary>
		[JsonConfEditor( Label = "Value from Other Service" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.Admin )]
		RequestedValuesFromOtherService,
		/// <summary>
		/// Custom Information Extraction Rules Specified Locally.
		/// </summary>
		[JsonConfEditor( Label = "Local Custom Rule" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.Admin )]
		CustomInformationExtractionRulesSpecifiedLocally,
		/// <summary>
		/// Property Filter.
		/// </summary>
		[JsonConfEditor( Label = "Property Filter" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.Admin )]
		PropertyFilter
	}
}
