/*
 * Holds the advanced tuning settings for one metadata suggestion declaration as data-contract
 * members, each mirrored by a read-only override of the base class. Most of them are hidden in the
 * configuration editor and take their defaults from property initializers. The ignored values and
 * the three text-based matching flags are visible, and the flags carry help text for
 * administrators. The class only stores and forwards values; it computes nothing itself.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using SecurityAttribute = SolviVio.Configuration.SecurityAttribute;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using SolviVio;
using SolviVio.Configuration;
using CyviRel.Extensibility.Framework.Terminologies;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.Framework.IntelligenceServices
{
    /// <summary>
    /// The declaration containing the MFiles Object and File data validators/mappers and housekeeping.
    /// </summary>
    [System.Serializable]
    [DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
#pragma warning restore CS1591
	internal sealed class MetadataSuggestionAdvancedDeclarationData : MetadataSuggestionAdvancedDeclaration
	{

		/// <inheritdoc />
		public override double MinConfidence => MinConfidenceData;

		/// <summary>
		/// Has no initializer, so an instance built in code starts at 0, which matches the editor
		/// default.
		/// </summary>
		[DataMember(Name = "minConfidence", IsRequired = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		[JsonConfEditor(Label = "MinConfidence", Hidden = true, DefaultValue = 0)]
		internal double MinConfidenceData { get; set; }

		/// <inheritdoc />
		public override double MinConfidenceForNewValues => MinConfidenceForNewValuesData;

		/// <summary>
		/// Kept apart from MinConfidence so that suggestions of new values can use a different
		/// threshold. It also starts at 0 when built in code.
		/// </summary>
		[DataMember(Name = "minConfidenceForNewValues", IsRequired = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		[JsonConfEditor(Label = "MinConfidenceForNewValues", Hidden = true, DefaultValue = 0d)]
		internal double MinConfidenceForNewValuesData { get; set; }

		/// <summary>
		/// Defaults to 1 in both the initializer and the editor. Being a uint, it cannot go
		/// negative.
		/// </summary>
		[DataMember(Name = "minLength", IsRequired = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		[JsonConfEditor(Label = "MinLength", Hidden = true, DefaultValue = 1)]
		internal uint MinLengthData { get; set; } = 1;

		/// <inheritdoc />
		public override uint MinLength => MinLengthData;

		/// <summary>
		/// Initialised to an empty list so that IgnoredValues is not null on a constructed
		/// instance. Unlike the list members of the declaration classes, the override returns this
		/// reference as is rather than a copy.
		/// </summary>
		[DataMember(Name = "ignoredValues", IsRequired = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		[JsonConfEditor(Label = "Ignored Values", Hidden = false)]
		internal IEnumerable<string> IgnoredValuesData { get; set; } = new List<string>();

		/// <inheritdoc />
		public override IEnumerable<string> IgnoredValues => IgnoredValuesData;

		/// <summary>
		/// The initializer sets the default to 0.8. Unlike its neighbours, the editor attribute
		/// declares no DefaultValue here.
		/// </summary>
		[DataMember(Name = "startsWithPenalty", IsRequired = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		[JsonConfEditor(Label = "StartsWithPenalty", Hidden = true)]
		internal double StartsWithPenaltyData { get; set; } = 0.8d;

		/// <inheritdoc />
		public override double StartsWithPenalty => StartsWithPenaltyData;

		/// <summary>
		/// The initializer and the editor default agree at 0.99.
		/// </summary>
		[DataMember(Name = "extraWordPenalty", IsRequired = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		[JsonConfEditor(Label = "ExtraWordPenalty", Hidden = true, DefaultValue = 0.99d)]
		internal double ExtraWordPenaltyData { get; set; } = 0.99d;

		/// <inheritdoc />
		public override double ExtraWordPenalty => ExtraWordPenaltyData;

		/// <summary>
		/// Defaults to true in both the initializer and the editor.
		/// </summary>
		[DataMember(Name = "penaltyOnExtraCharacters", IsRequired = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		[JsonConfEditor(Label = "PenaltyOnExtraCharacters", Hidden = true, DefaultValue = true)]
		internal bool PenaltyOnExtraCharactersData { get; set; } = true;

		/// <inheritdoc />
		public override bool PenaltyOnExtraCharacters => PenaltyOnExtraCharactersData;

		/// <summary>
		/// Defaults to 10 in both places, and as a uint it cannot be negative.
		/// </summary>
		[DataMember(Name = "partialMatchIgnoreThreshold", IsRequired = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		[JsonConfEditor(Label = "PartialMatchIgnoreThreshold", Hidden = true, DefaultValue = 10)]
		internal uint PartialMatchIgnoreThresholdData { get; set; } = 10;

		/// <inheritdoc />
		public override uint PartialMatchIgnoreThreshold => PartialMatchIgnoreThresholdData;

		/// <summary>
		/// Defaults to true. According to its help text, it governs text-based matching only when
		/// no value mappings are configured; when it is off, only existing values are suggested
		/// that way.
		/// </summary>
		[DataMember(Name = "allowNewValuesByTextBasedMatchingWithoutPremappedValues", IsRequired = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		[JsonConfEditor(Label = "Suggest New Values Using Text-Based Matching", HelpText = "Suggest new and existing values using text-based value detection if value mappings have not been configured. If this setting is disabled, only existing values are suggested using text-based matching.", Hidden = false, DefaultValue = true)]
		internal bool AllowNewValuesByTextBasedMatchingWithoutPremappedValuesData { get; set; } = true;

		/// <inheritdoc />
		public override bool AllowNewValuesByTextBasedMatchingWithoutPremappedValues => AllowNewValuesByTextBasedMatchingWithoutPremappedValuesData;

		/// <summary>
		/// Defaults to false and applies, per its help text, only when value mappings exist but
		/// none matched.
		/// </summary>
		[DataMember(Name = "allowTextBasedMatchingAsFallback", IsRequired = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		[JsonConfEditor(Label = "Suggest Existing Values Using Text-Based Matching as Fallback",  HelpText = "Suggest existing values using text-based value detection if no match is found in value mappings.", DefaultValue = false, Hidden = false)]
		internal bool AllowTextBasedMatchingAsFallbackData { get; set; }

		/// <inheritdoc />
		public override bool AllowTextBasedMatchingAsFallback => AllowTextBasedMatchingAsFallbackData;

		/// <summary>
		/// The help text requires the existing-values fallback flag to be set to Yes first. This
		/// class stores the two flags independently, so whatever combination was saved is what the
		/// overrides report.
		/// </summary>
		[DataMember(Name = "allowNewValuesByTextBasedMatchingAsFallback", IsRequired = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
		[JsonConfEditor(Label = "Suggest New Values Using Text-Based Matching as Fallback", HelpText = "Suggest new and existing values using text-based value detection if no match is found in value mappings. If you wish to enable this setting, \"Suggest Existing Values Using Text-Based Matching as Fallback\" must be set to \"Yes\".", DefaultValue = false , Hidden = false)]
		internal bool AllowNewValuesByTextBasedMatchingAsFallbackData { get; set; }

		/// <inheritdoc />
		public override bool AllowNewValuesByTextBasedMatchingAsFallback => AllowNewValuesByTextBasedMatchingAsFallbackData;
	}
}
