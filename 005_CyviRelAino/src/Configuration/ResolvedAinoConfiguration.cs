/*
 * Builds a ResolvedAinoConfiguration for a vault by reading JSON settings from the vault
 * application's "M-Files.Settings" named values first and using the app's AinoConfiguration only
 * to fill gaps. The "configuration" entry supplies the API key, custom search and chat URIs, and a
 * numeric region. That region fills in either URI that is still missing and is looked up through
 * RegionMap and the Region enum. The "indices" entry supplies the index name and the filter state.
 * Any exception is logged and ends named-value parsing, keeping whatever was set before it, and
 * the fallback and trailing-slash trimming then run regardless.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Humanizer;
using SolviVio.Configuration.Logging;
using SolviVio.Extensions.Configuration;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.Aino.Configuration
{
    /// <summary>
    /// Plain result holder with no logic; every property may stay null, except that FilterMessage
    /// becomes "" once an "indices" entry has been parsed without error.
    /// </summary>
    public class ResolvedAinoConfiguration
    {
        public string SearchUri { get; set; }
        public string ChatUri { get; set; }
        public string ApiKey { get; set; }
        public string IndexName { get; set; }

        public string Region { get; set; }

        public string FilterMessage { get; set; }
        public bool IsFilterEnabled { get; set; }
        public bool AllowReadOnlyUsers { get; set; }
    }

    public static class ConfigurationResolver
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(ConfigurationResolver));

        /// <summary>
        /// The precedence is named values, then region templates, then app settings. SearchUri and
        /// IndexName never fall back to app settings, so both stay null when the named values lack
        /// them. A non-integer region token throws inside the try, which also skips index parsing.
        /// </summary>
        public static ResolvedAinoConfiguration GetAinoAdvancedVaultSettings(MFilesAPI.Vault vault, AinoConfiguration ainoConfiguration)
        {
            ResolvedAinoConfiguration resolvedConfiguration = new ResolvedAinoConfiguration();
            try
            {
                logger.Trace($"Fetching configuration from AVS.");

                // Try to get AVS property
                NamedValues namedValues = vault.NamedValueStorageOperations.GetNamedValues(
                    MFNamedValueType.MFNamedValueTypeVaultApplication,
                    "M-Files.Settings");

                // Parse named values.
                if (namedValues.Contains("configuration"))
                {
                    logger.Trace($"Parsing Aino configuration from AVS.");
                    var conf = Newtonsoft.Json.Linq.JObject.Parse(
                        namedValues["configuration"] as string);

                    var apiKey = conf.SelectToken("MFServer.AIServices.AinoApiKey");
                    if (apiKey != null)
                    {
                        resolvedConfiguration.ApiKey = apiKey.Value<string>();

                        if (!string.IsNullOrWhiteSpace(resolvedConfiguration.ApiKey))
                        {
                            logger.Debug($"Using API key from AVS.");
                        }
                    }

                    var searchUri = conf.SelectToken("MFServer.AIServices.AinoCustomSearchUri");
                    if (searchUri != null)
                    {
                        // TrimEnd runs only when the token's value is non-null, so a JSON null
                        // leaves SearchUri null.
                        resolvedConfiguration.SearchUri = searchUri.Value<string>()?.TrimEnd('/');

                        if (!string.IsNullOrWhiteSpace(resolvedConfiguration.SearchUri))
                        {
                            logger.Debug($"Using custom search URI from AVS.");
                        }
                    }

                    var chatUri = conf.SelectToken("MFServer.AIServices.AinoCustomChatUri");
                    if (chatUri != null)
                    {
                        resolvedConfiguration.ChatUri = chatUri.Value<string>()?.TrimEnd('/');
                        if (!string.IsNullOrWhiteSpace(resolvedConfiguration.ChatUri))
                        {
                            logger.Debug($"Using custom chat URI from AVS.");
                        }
                    }

                    var region = conf.SelectToken("MFServer.AIServices.AinoRegion");

                    // Region is consulted only if at least one custom URI is blank, so when both
                    // URIs are given the Region property stays null.
                    if (string.IsNullOrWhiteSpace(resolvedConfiguration.SearchUri) ||
                        string.IsNullOrWhiteSpace(resolvedConfiguration.ChatUri))
                    {
                        if (region != null)
                        {
                            logger.Trace($"Parsing configured region from AVS.");

                            int regionIndex = region.Value<int>();

                            // Resolve the region URL if both URLs are not specified.
                            RegionMap.TryGetValue(regionIndex, out string regionUrl);

                            if (!string.IsNullOrEmpty(regionUrl))
                            {
                                // Use the region templates to fill in URL.
                                if (string.IsNullOrWhiteSpace(resolvedConfiguration.SearchUri))
                                {
                                    // For example, region 2 maps to "southcentralus", giving a
                                    // search host prefixed "search-southcentralus", a chat host
                                    // named "southcentralus", and Region "UnitedStates".
                                    resolvedConfiguration.SearchUri = $"https://search-{regionUrl}.ai.cloud.example";
                                }

                                if (string.IsNullOrWhiteSpace(resolvedConfiguration.ChatUri))
                                {
                                    resolvedConfiguration.ChatUri = $"https://{regionUrl}.ai.cloud.example";
                                }

                                resolvedConfiguration.Region = Enum.GetName(typeof(Region), regionIndex);

                                logger.Debug($"Using region configured in AVS: {resolvedConfiguration.Region}.");
                            }
                            else
                            {
                                logger.Warn($"Invalid region value set in AVS: {regionIndex}");
                            }
                        }
                    }
                }

                // Parse index entry in a very lenient way. Don't care on failure.
                if (namedValues.Contains("indices"))
                {
                    logger.Trace($"Parsing index configuration from AVS.");

                    var indices = JsonConvert.DeserializeObject<IndexStructureNvs>(namedValues["indices"] as string);
                    // Takes the first entry that is both enabled and of the "AinoSearch" type; a
                    // null Indices list yields null rather than an exception.
                    var ainoSearchIndex = indices.Indices?.FirstOrDefault(x => x.ServiceType == "AinoSearch" && x.Enabled);
                    if (!string.IsNullOrEmpty(ainoSearchIndex?.VaultIndexNameTemplate))
                    {
                        logger.Debug($"Found active Aino Search index.");

                        var vaultIndexTemplate = ainoSearchIndex.VaultIndexNameTemplate;
                        // Parsing and re-formatting normalizes the vault GUID to Guid's default
                        // hyphenated form without braces before it is substituted into the
                        // template.
                        var vaultGuid = Guid.Parse(vault.GetGUID());

                        // Replace vault guid marker with actual guid.
                        resolvedConfiguration.IndexName = vaultIndexTemplate.Replace("<vault_guid>", vaultGuid.ToString());
                    }

                    // A null entry or a null filter list makes the lifted comparison false, so the
                    // flag is true only for an entry with at least one filter.
                    resolvedConfiguration.IsFilterEnabled = ainoSearchIndex?.ObjectIndexingFilters?.Count > 0;
                    resolvedConfiguration.FilterMessage = ainoSearchIndex?.ObjectIndexingFilterMessage ?? "";
                }
            }
            catch (Exception ex)
            {
                // Failures are swallowed so the app-settings fallback below still runs.
                logger.Error(ex);
            }

            // NVS or APV settings should always take precedence since the application is
            // deployed through the VSL script, which non-admin users can't change.

            if (string.IsNullOrWhiteSpace(resolvedConfiguration.ChatUri))
            {
                // Fallback to app settings.
                resolvedConfiguration.ChatUri = ainoConfiguration.Endpoint ?? ainoConfiguration.EndpointFromList;

                if (!string.IsNullOrWhiteSpace(resolvedConfiguration.ChatUri))
                {
                    logger.Debug($"Using chat URI from vault application app settings.");
                }
            }

            if (string.IsNullOrWhiteSpace(resolvedConfiguration.ApiKey))
            {
                resolvedConfiguration.ApiKey = ainoConfiguration.ApiKey;

                if (!string.IsNullOrWhiteSpace(resolvedConfiguration.ApiKey))
                {
                    logger.Debug($"Using API key from vault application app settings.");
                }
            }

            resolvedConfiguration.AllowReadOnlyUsers = ainoConfiguration.AllowReadOnlyUsers;

            // Trimming here also covers URIs taken from app settings, so a stored URI never ends
            // in '/'.
            resolvedConfiguration.ChatUri = resolvedConfiguration.ChatUri?.TrimEnd('/');
            resolvedConfiguration.SearchUri = resolvedConfiguration.SearchUri?.TrimEnd('/');

            return resolvedConfiguration;
        }

        /// <summary>
        /// Only the Indices property is read, and Newtonsoft.Json fills it by case-insensitive name
        /// matching.
        /// </summary>
        private class IndexStructureNvs
        {
            public List<IndexEntryNvs> Indices { get; set; }
        }

        private class IndexEntryNvs
        {
            public string Name { get; set; }
            public string ServiceType { get; set; }
            public string VaultIndexNameTemplate { get; set; }
            public bool Enabled { get; set; }
            /// <summary>
            /// Only its count matters here; items are kept as raw objects.
            /// </summary>
            public List<object> ObjectIndexingFilters { get; set; }
            public string ObjectIndexingFilterMessage { get; set; }
        }

        /// <summary>
        /// The numeric values must match the AinoRegion numbers in the named values, because
        /// Enum.GetName converts the resolved index into the Region text.
        /// </summary>
        public enum Region
        {
            Undefined = 0,
            Europe = 1,
            UnitedStates = 2,
            Australia = 3,
            Canada = 4,
            UnitedKingdom = 5,
        }

        /// <summary>
        /// Each access builds a new dictionary, so callers cannot change the shared mapping.
        /// </summary>
        public static Dictionary<int, string> RegionMap
        {
            get
            {
                return new Dictionary<int, string> {
                    { 3, "australiaeast" },
                    { 1, "westeurope" },
                    { 2, "southcentralus" },
                    { 4, "canadaeast" },
                    { 5, "uksouth" },
                };
            }
        }

    }
}
