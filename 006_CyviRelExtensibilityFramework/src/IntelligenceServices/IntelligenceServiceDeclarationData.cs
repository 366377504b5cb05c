/*
 * Holds the vault-admin-editable declaration for an intelligence service: its enabled flag, its
 * suggestion declarations, a processing timeout, a per-term suggestion limit and a hidden
 * diagnostics output property. Each value is stored in an internal data-contract member and
 * exposed through a read-only override of the base declaration. List members are copied into a new
 * list on each read, and identifier members are turned into nullable IDs. RunCustomValidation
 * walks the suggestion declarations and reports an error for each one whose mode needs a type or
 * property that is not set.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using SolviVio;
using SolviVio.Configuration;

namespace CyviRel.Extensibility.Framework.IntelligenceServices
{
	/// <summary>
	/// The declaration containing the MFiles Object and File data validators/mappers and housekeeping.
	/// </summary>
	[System.Serializable]
	[DataContract]
	[JsonConfEditor(UseNonPublicMembers = true)]
#pragma warning restore CS1591
	internal sealed class IntelligenceServiceDeclarationData : IntelligenceServiceDeclaration
	{ 
		/// <inheritdoc />
		public override bool Enabled => EnabledData;

		/// <summary>
		/// Property for intelligence service on.
		/// </summary>
		[DataMember(Name = "enabled", IsRequired = false, Order = 1)]
		[JsonConfEditor(Label = "Enabled", DefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		internal bool EnabledData { get; set; }

		/// <summary>
		/// The suggestions declaration.
		/// </summary>
		[DataMember(Name = "suggestions", IsRequired = false, Order = 10)]
		[JsonConfEditor(Label = "Suggestions", ChildName = "Suggestion")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		internal List<MetadataSuggestionDeclarationData> SuggestionsData { get; set; } = new List<MetadataSuggestionDeclarationData>();

		/// <inheritdoc />
		public override IEnumerable<MetadataSuggestionDeclaration> Suggestions => new List<MetadataSuggestionDeclaration>(SuggestionsData);

		/// <summary>
		/// Stored timeout read by TimeoutInSeconds and by both obsolete aliases, so all three
		/// always return the same value. The editor enforces a minimum of 1 and defaults to 10,
		/// matching the initializer.
		/// </summary>
		[DataMember(Name = "timeoutInSeconds", IsRequired = false, Order = 20)]
		[JsonConfIntegerEditor(Min = 1, DefaultValue = 10, Label = "Maximum Processing Time in Seconds", HelpText = "The maximum amount of time in seconds that the intelligence service waits for the suggestions to be processed and generated before canceling the operation.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		internal uint TimeoutInSecondsData { get; set; } = 10;

		/// <inheritdoc />
		[System.Obsolete("Use 'TimeoutInSeconds' instead.")]
		public override uint TimeOutSeconds => this.TimeoutInSeconds;

		/// <inheritdoc />
		[System.Obsolete("Use 'TimeoutInSeconds' instead.")]
		public override uint TimeoutSeconds => this.TimeoutInSeconds;

		/// <inheritdoc />
		public override uint TimeoutInSeconds => this.TimeoutInSecondsData;

		/// <summary>
		/// The editor limits this to 0 through 100 and defaults to 10. The range is declared only
		/// on the editor attribute; the property itself accepts any uint.
		/// </summary>
		[DataMember(Name = "maxNumberOfSuggestionsPerTerm", IsRequired = false, Order = 30)]
		[JsonConfIntegerEditor(Min = 0, Max = 100, DefaultValue = 10, Label = "Maximum Number of Suggestions per Term", HelpText = "The maximum number of metadata suggestions to be provided for a single term. The suggestions are ranked by their confidence score, and the ones with the lowest score are not included in the suggestions if the total number of suggestions is higher than this value.")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		internal uint MaxNumberOfSuggestionsPerTermData { get; set; } = 10;

		/// <inheritdoc />
		public override uint MaxNumberOfSuggestionsPerTerm => MaxNumberOfSuggestionsPerTermData;

		/// <inheritdoc />
		public override int? DiagnosticsOutputPropertyDefId
		{
			// Yields null instead of an ID when no diagnostics property is configured, so callers
			// can test for the missing setting with a null check.
			get
			{
				// Covers both a missing reference and one that names no resolvable property
				// definition.
				if (MFIdentifier.IsNullOrUnresolved(this.DiagnosticsOutputPropertyData))
					return null;
				// Only reached for a resolved reference, so the ID belongs to an existing property
				// definition.
				return this.DiagnosticsOutputPropertyData.ID;
			}
		}

		/// <summary>
		/// Output property for diagnostics metadata sugggestion results.
		/// </summary>
		[DataMember(Name = "diagnosticsOutputProperty", IsRequired = false, Order = 100)]
		[JsonConfEditor(Label = "Output property for diagnostic information", Hidden = true)]
		[MFPropertyDef(AllowEmpty = true, Required = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		internal MFIdentifier DiagnosticsOutputPropertyData { get; set; }

		/// <summary>
		/// Custom validation rules.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		/// <returns>The validation findings. An empty list is returned if no issues are found.</returns>
		public IEnumerable<ValidationFinding> RunCustomValidation(IOperationContext operationContext)
		{
			// Findings are collected rather than thrown, so a caller sees every problem at once,
			// and an empty list means the configuration passed.
			List<ValidationFinding> results = new List<ValidationFinding>();
			if (Suggestions == null)
				return results;

			foreach (var suggestion in Suggestions)
			{
				// Null entries in the configured list are skipped silently instead of being
				// reported.
				if (suggestion == null)
					continue;

				// Only these two modes need a target; a suggestion in any other mode produces no
				// finding.
				if (suggestion.Mode == TermMode.AnyPropertyMode)
				{
					// TypeId is null both when no type was picked and when the picked one no
					// longer resolves. For example, an AnyPropertyMode suggestion with an empty
					// type yields one Error located at "Object Type or Value List".
					if (suggestion.TypeId == null)
						results.Add(new ValidationFinding(ValidationFindingType.Error, "Declaration", "Object Type or Value List", "Configuration", ErrorStrings.ValueRequiredInAnyPropertyMode, null));
				}
				else if (suggestion.Mode == TermMode.SpecificPropertyMode)
				{
					// The same check for SpecificPropertyMode, reported against the "Property"
					// field when PropertyDefId is null.
					if (suggestion.PropertyDefId == null)
						results.Add(new ValidationFinding(ValidationFindingType.Error, "Declaration", "Property", "Configuration", ErrorStrings.ValueRequiredInSpecificPropertyMode, null));
				}
			}

			// One finding per bad suggestion. Two misconfigured suggestions give two errors.
			return results;
		}
	}
}
