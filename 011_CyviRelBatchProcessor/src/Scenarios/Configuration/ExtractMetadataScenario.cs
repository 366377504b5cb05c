/*
 * Enumerates the metadata-extraction scenarios and labels each for the configuration editor;
 * explicit numbers fix the integer each member stores as.
 */
using SolviVio.Configuration;
using System;

namespace CyviRel.BatchProcessor.Scenarios.Configuration
{
	/// <summary>
	/// Scenarios for <see cref="Schemes.ExtractMetadataModel"/>.
	/// </summary>
	[Serializable]
	public enum ExtractMetadataScenario
	{
		/// <summary>
		/// Zero is the enum's default value, so an unset scenario reads as None.
		/// </summary>
		[JsonConfEditor(Label = "None Selected (Please Select One)")]
		None = 0,

		[JsonConfEditor(Label = "Property")]
		Property = 1,

		[JsonConfEditor(Label = "Vault Application")]
		VaultApplication = 2

	}
}
