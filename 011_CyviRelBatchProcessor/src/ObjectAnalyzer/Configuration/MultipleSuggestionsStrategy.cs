using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.Configuration
{
	/// <summary>
	/// How to process multiple suggestions returned by an external metadata provider.
	/// </summary>
	[DataContract, Serializable]
	public enum MultipleSuggestionsStrategy
	{
		/// <summary>
		/// Adds all found values.
		/// </summary>
		[JsonConfEditor(Label = "Add all found values")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		ShowAll,

		/// <summary>
		/// Adds only the value with the highest confidence rating.
		/// </summary>
		[JsonConfEditor(Label = "Add only the value with the highest confidence rating")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		ShowBest,

		/// <summary>
		/// Doesn't add any values.
		/// </summary>
		[JsonConfEditor(Label = "Do not add any values")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		ShowNone,
	}
}
