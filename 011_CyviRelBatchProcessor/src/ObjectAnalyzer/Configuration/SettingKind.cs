using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
	/// <summary>
	/// Kind of setting indicator.
	/// </summary>
	[DataContract, Serializable]
	public enum SettingKind
	{
		/// <summary>
		/// Request Term.
		/// </summary>
		[JsonConfEditor( Label = "Request Term" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.Admin )]
		RequestTerm,
		/// <summary>
		/// Timeout Suggestion.
		/// </summary>
		[JsonConfEditor( Label = "Timeout Suggestion" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.Admin )]
		TimeoutSuggestion,
		/// <summary>
		/// Custom Setting.
		/// </summary>
		[JsonConfEditor( Label = "Custom Setting" )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.Admin )]
		CustomSetting
	}
}
