/*
 * Reads the vault's "M-Files.Settings" named value, parses its "configuration" JSON and fills a
 * ResolvedConfiguration with the Aino API key, extract URI, bulk URI and region. A known region id
 * supplies default URIs, but only where no explicit URI was found. The method returns false when
 * the named value is absent, when reading or parsing throws, or when the key or either URI ends up
 * blank. On every path `results` is a non-null object, possibly only partly filled.
 */
using CyviRel.AIVaultAppFramework.Configuration;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace CyviRel.AIVaultAppFramework.Helpers
{
    public static class AinoAvsHelper
    {
        public static bool TryResolveAinoConfiguration(Vault vault, out ResolvedConfiguration results, ILogger logger = null)
        {
            // Assigned before the try so the out parameter is set on every return path, including
            // the early false returns.
            results = new ResolvedConfiguration
            {
                ApiKey = null,
                ExtractUri = null,
                MetadataBulkUri = null,
                Region = null
            };

            try
            {
                var namedValue = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFNamedValueTypeNone, "M-Files.Settings");
                if (namedValue.Contains("configuration"))
                {
                    logger?.Trace($"Start Configuration Resolver.");
                    // A malformed JSON string makes Parse throw, which the catch below turns into
                    // a false result.
                    var config = JObject.Parse((string)namedValue["configuration"]);
                    var apiKey = config.SelectToken("MFServer.AIServices.AinoApiKey");
                    if (apiKey != null)
                    {
                        results.ApiKey = apiKey.Value<string>();
                    }
                    var extractUri = config.SelectToken("MFServer.AIServices.AinoCustomChatUri");
                    if (extractUri != null)
                    {
                        // The null-conditional covers a token that is JSON null; TrimEnd turns a
                        // value ending in "/" into the same value without it.
                        results.ExtractUri = extractUri.Value<string>()
                            ?.TrimEnd('/');
                    }
                    var metadataBulkUri = config.SelectToken("MFServer.AIServices.AinoCustomBulkUri");
                    if (metadataBulkUri != null)
                    {
                        results.MetadataBulkUri = metadataBulkUri.Value<string>()
                            ?.TrimEnd('/');
                    }
                    var region = config.SelectToken("MFServer.AIServices.AinoRegion");
                    if (region != null)
                    {
                        // A region value that cannot convert to int throws here and also ends in
                        // the catch.
                        var regionId = region.Value<int>();
                        var regionCode = CloudRegions.GetCloudRegionCodeById(regionId);
                        // An id with no known code leaves both URIs as found and Region null.
                        if (!string.IsNullOrEmpty(regionCode))
                        {
                            // Explicit URIs take precedence; the region code only fills a blank
                            // one, as a subdomain of the fixed host, with a "bulk-" prefix for the
                            // bulk URI.
                            if (string.IsNullOrWhiteSpace(results.ExtractUri))
                            {
                                results.ExtractUri = $"https://{regionCode}.ai.m-files.com";
                            }
                            if (string.IsNullOrWhiteSpace(results.MetadataBulkUri))
                            {
                                results.MetadataBulkUri = $"https://bulk-{regionCode}.ai.m-files.com";
                            }
                            // Region is the enum member name for the id, or null if the enum
                            // defines no member with that value.
                            results.Region = Enum.GetName(typeof(Configuration.Region), regionId);
                        }
                    }
                }
                else
                {
                    logger?.Error($"Failed to find Aino configuration from AVS.");
                    return false;
                }
            }
            catch
            {
                // Every exception in the block, including parse and conversion failures, ends here
                // without rethrowing.
                logger?.Error($"Failed to resolve Aino configuration from AVS.");
                return false;
            }

            bool extractUriIsMissing = string.IsNullOrWhiteSpace(results.ExtractUri);
            bool metadataBulkUriIsMissing = string.IsNullOrWhiteSpace(results.MetadataBulkUri);
            bool apiKeyIsMissing = string.IsNullOrWhiteSpace(results.ApiKey);
            if (extractUriIsMissing || apiKeyIsMissing || metadataBulkUriIsMissing)
            {
                logger?.Error($"One or more required parts are missing: ExtractUri found: {extractUriIsMissing}, MetadataApiUri: {metadataBulkUriIsMissing}, ApiKey found: {apiKeyIsMissing}");
                return false;
            }

            results.ExtractUri = results.ExtractUri?.TrimEnd('/');
            results.MetadataBulkUri = results.MetadataBulkUri?.TrimEnd('/');

            logger?.Trace($"Configuration Resolved.");

            return true;
        }
    }
}
