/*
 * Serializes a single value to JSON and stores it as one named value among the system settings
 * under "{queueId}.SharedSettings". Failures are reported through the boolean result rather than
 * thrown. The shared serializer settings omit nulls, ignore reference loops and produce compact
 * output.
 */
using CyviRel.BatchProcessor.Helpers;
using CyviRel.Extensibility.Applications;
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;
using SolviVio.Core;
using MFilesAPI;
using Newtonsoft.Json;

namespace CyviRel.BatchProcessor.Helpers
{
    public static class JsonStateHelpers
    {
        public static JsonSerializerSettings JsonSerializerSettings { get; } = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Include,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Formatting = Formatting.None,
        };

        public static bool SetMinimal<T>(MFilesAPI.Vault vault, string queueId, string property, T value)
        {
            try
            {
                var namedValues = new NamedValues();
                // The value is stored as a JSON string under the given property name, with null
                // members left out.
                namedValues[property] = JsonConvert.SerializeObject(value, JsonSerializerSettings);
                vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFSystemSettings, $"{queueId}.SharedSettings", namedValues);

                return true;
            }
            catch
            {
                // Any exception, from serialization or from the vault call, results in false.
                return false;
            }
        }
    }
}
