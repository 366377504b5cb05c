/*
 * Defines the vault application's administrator-editable Aino settings, which are serialized under
 * the JSON names in their DataMember attributes and shown in the configuration editor as their
 * JsonConfEditor attributes describe. Every property may be changed only at system-administrator
 * level, and most are hidden from the editor. The resolver in ResolvedAinoConfiguration.cs reads
 * Endpoint, EndpointFromList, ApiKey and AllowReadOnlyUsers from this class as fallbacks once the
 * vault's named-value settings have been applied, and the question list is made of
 * QuestionConfiguration entries.
 */
using System;
using System.Runtime.Serialization;
using CyviRel.AIVaultAppFramework.Attributes;
using SolviVio.Configuration;
using SolviVio.Extensions.Configuration;
using System.Collections.Generic;

namespace CyviRel.Aino.Configuration
{
    [Serializable]
    [DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    public class AinoConfiguration : ConfigurationBase
    {
        /// <summary>
        /// Takes precedence over EndpointFromList when the resolver falls back to these settings,
        /// because it is tested with ?? and so wins whenever it is non-null, even when it is empty.
        /// </summary>
        [DataMember(Name = "endpoint")]
        [JsonConfEditor(Label = "M-Files Aino URI", IsRequired = false, Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string Endpoint { get; set; }

        /// <summary>
        /// Option list for the region editor, written as a string because attribute arguments must
        /// be compile-time constants; each value is a full base URI that is stored as-is in
        /// EndpointFromList.
        /// </summary>
        public const string AvailableRegions = "{" +
                "selectOptions:[" +
                "{label: \"Europe\", value: \"https://westeurope.ai.cloud.example\"}," +
                "{label: \"United States\", value: \"https://southcentralus.ai.cloud.example\"}," +
                "{label: \"Australia\", value: \"https://australiaeast.ai.cloud.example\"}," +
                "{label: \"Canada\", value: \"https://canadaeast.ai.cloud.example\"}," +
                "{label: \"United Kingdom\", value: \"https://uksouth.ai.cloud.example\"}" +
                "]" +
              "}";

        /// <summary>
        /// Holds one of the URIs from AvailableRegions and serves as the chat URI only when
        /// Endpoint is null and the vault's named values supplied none.
        /// </summary>
        [DataMember(Name = "endpointFromList")]
        [JsonConfEditor(Label = "M-Files Cloud Region", IsRequired = false, TypeEditor = "options", Hidden = true,
                        Options = AvailableRegions)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string EndpointFromList { get; set; }

        /// <summary>
        /// Used by the resolver only when the named-value settings yield a blank API key.
        /// </summary>
        [DataMember(Name = "apiKey")]
        [JsonConfEditor(Label = "API Key", IsRequired = false, Hidden = true, HelpText = "The API key for the M-Files Aino Cloud Service.")]
        [Security(IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string ApiKey { get; set; }

        /// <summary>
        /// Copied straight into the resolved configuration, whatever the named values contain.
        /// </summary>
        [DataMember(Name = "allowReadOnlyUsers")]
        [JsonConfEditor(Label = "Allow read-only users to use Aino", IsRequired = false, HelpText = "Read-only users can use Aino without increasing the current Aino Inquiries allocation. Any inquiries made by read-only users will count against the allocated Aino Inquiries for the given period.", Hidden = false, DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool AllowReadOnlyUsers { get; set; }

        /// <summary>
        /// Has no initializer, so an instance built in code starts as false even though the editor
        /// offers true as its default.
        /// </summary>
        [DataMember(Name = "enableCache")]
        [JsonConfEditor(Label = "Enable cache", IsRequired = false, HelpText = "Whether caching for vault data is enabled.", Hidden = true, DefaultValue = true)]
        [Security(IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool EnableCache { get; set; }

        /// <summary>
        /// The initializer and the editor default agree on 600, and Min = 0 matches the unsigned
        /// type.
        /// </summary>
        [DataMember(Name = "httpTimeout")]
        [JsonConfIntegerEditor(Label = "HTTP Timeout for calls to the cloud service.", DefaultValue = 600, Hidden = true, Min = 0, IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public uint HttpTimeout { get; set; } = 600;

        /// <summary>
        /// Starts as an empty identifier rather than null, and AllowEmpty lets the editor save it
        /// empty.
        /// </summary>
        [DataMember(Name = "userGroup")]
        [JsonConfEditor(Label = "User Group with Access", IsRequired = false, HelpText = "The User Group which is used to limit access to the application. If not specified the application is available to all users.")]
        [MFUserGroup(Required = false, AllowEmpty = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public MFIdentifier UserGroupData { get; set; } = new MFIdentifier();

        /// <summary>
        /// Defaults to 10 through its initializer only, because the editor attribute sets no
        /// DefaultValue.
        /// </summary>
        [DataMember(Name = "maxSearchResultsCount")]
        [JsonConfEditor(Label = "Maximum number of search results to request", IsRequired = false, Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public int MaxSearchResultsCount { get; set; } = 10;

        /// <summary>
        /// This and Questions carry the same feature flag, so both are governed by the one feature.
        /// </summary>
        [DataMember(Name = "maxQuestionsToShow")]
        [JsonConfEditor(Label = "Maximum number of questions to show", IsRequired = false, Hidden = true, DefaultValue = 5)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [FlaggedFeature("AI187_AinoPreconfiguredQuestions")]
        public int MaxQuestionsToShow { get; set; } = 5;

        /// <summary>
        /// Starts as an empty list rather than null, so code can iterate it without a null check.
        /// </summary>
        [DataMember(Name = "questions")]
        [JsonConfEditor(Label = "Questions", IsRequired = false, Hidden = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [FlaggedFeature("AI187_AinoPreconfiguredQuestions")]
        public List<QuestionConfiguration> Questions { get; set; } = new List<QuestionConfiguration>();

        /// <summary>
        /// Defaults to true both in code and in the editor.
        /// </summary>
        [DataMember(Name = "useNewRateLimiting")]
        [JsonConfEditor(Label = "Use new rate limiting system", HelpText = "When enabled, the vault uses the subscription-based quota system. Vaults whose subscription can't be resolved fall back to the legacy rate limiter.", Hidden = true, DefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool UseNewRateLimiting { get; set; } = true;

        /// <summary>
        /// The default base URL ends with '/', unlike the URIs the resolver stores, which have
        /// trailing slashes trimmed.
        /// </summary>
        [DataMember(Name = "subscriptionServiceBaseUrl")]
        [JsonConfEditor(Label = "Subscription Service Base URL", IsRequired = false, Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string SubscriptionServiceBaseUrl { get; set; } = "https://subscriptions.api.cloud.example/";
    }
}
