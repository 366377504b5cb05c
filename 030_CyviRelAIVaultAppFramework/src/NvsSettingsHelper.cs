/*
 * Reads and writes JSON-serialized settings in the vault's shared named-value storage, under a key
 * formed from a queue id and, by default, a ".SharedSettings" suffix. Each value is stored as a
 * JSON string under a property name. Reads deserialize it and fall back to a default, writes
 * report success as a bool, and neither lets an exception escape.
 */
using MFilesAPI;

using Newtonsoft.Json;

namespace CyviRel.AIVaultAppFramework
{
    public static class NvsSettingsHelper
    {
        /// <summary>
        /// Leaves out null members and writes compact JSON, while still writing members that hold
        /// default values.
        /// </summary>
        public static JsonSerializerSettings MinimalJsonSerializerSettings { get; } = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Include,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Formatting = Formatting.None
        };

        public static T Get<T>(MFilesAPI.Vault vault, string queueId, string property)
        {
            return Get<T>(vault, queueId, property, default);
        }

        public static T Get<T>(MFilesAPI.Vault vault, string queueId, string property, T defaultValue)
        {
            try
            {
                // Reads always add the ".SharedSettings" suffix, so values written with
                // includeQueueAffix false are not found here.
                NamedValues settings = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSharedNamedValues, $"{queueId}.SharedSettings");

                // A missing property, a failed read or a JSON error all yield defaultValue.
                return settings.Contains(property)
                    ? JsonConvert.DeserializeObject<T>((string)settings[property]) : defaultValue;
            }
            catch  // DeserializeObject<T>(...) may throw JsonSerializationException
            {
                return defaultValue;
            }
        }

        public static bool Set<T>(MFilesAPI.Vault vault, string queueId, string property, T value, bool includeQueueAffix = true)
        {
            try
            {
                NamedValues namedValues = new NamedValuesClass
                {
                    [property] = JsonConvert.SerializeObject(value)
                };

                // With the suffix off, the key is the bare queueId.
                string queueAffix = includeQueueAffix ? ".SharedSettings" : string.Empty;

                vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFSharedNamedValues, $"{queueId}{queueAffix}", namedValues);

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool SetMinimal<T>(MFilesAPI.Vault vault, string queueId, string property, T value, bool includeQueueAffix = true)
        {
            try
            {
                // The same as Set, except that the JSON leaves out null members.
                NamedValues namedValues = new NamedValuesClass
                {
                    [property] = JsonConvert.SerializeObject(value, MinimalJsonSerializerSettings)
                };

                string queueAffix = includeQueueAffix ? ".SharedSettings" : string.Empty;

                vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFSharedNamedValues, $"{queueId}{queueAffix}", namedValues);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
