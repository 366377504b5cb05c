/*
 * Checks that a stored rule's email class and property values still fit the vault's current
 * structure. Validate loads the class and rejects it if it is missing or is not a document class.
 * It then rejects the rule if a required property def has no value. Finally it drops stored values
 * whose property def is neither on the class nor found in the vault. The helpers turn the two
 * listed COM error codes into false or invalid results, while other COM errors reach the caller.
 */
namespace CyviRel.NewOutlook.VaultApplication.Util
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using SolviVio.Common;
    using SolviVio.Configuration.Logging;
    using CyviRel.NewOutlook.VaultApplication.JsonTypes;

    public static class RuleMetadataStructureValidator
    {
        private static ILogger Logger { get; } = LogManager.GetLogger(typeof(RuleMetadataStructureValidator));

        // Error codes that are treated as "not found".
        private static readonly int[] NotFoundErrorCodes = new[]
        {
            ParseHResult("0x8004000B"),
            ParseHResult("0x800408A4")
        };

        /// <summary>
        /// The text after the two-character prefix is parsed as a 32-bit hex value, so a code with
        /// the high bit set becomes a negative int, which matches the signed ErrorCode on
        /// COMException.
        /// </summary>
        private static int ParseHResult(string hexErrorCode)
        {
            // Strip the "0x" prefix then parse the remainder as hex.
            return int.Parse(
                hexErrorCode.Substring(2),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture);
        }

        // Checks the structured error code first and falls back to the error code text in the message.
        private static bool IsNotFoundError(System.Runtime.InteropServices.COMException exception)
        {
            // The same two codes are also searched for in the message text, ignoring case, so an
            // exception whose ErrorCode differs but whose message carries one of them still counts
            // as not found.
            return NotFoundErrorCodes.Contains(exception.ErrorCode)
                || exception.Message.IndexOf("0x8004000B", StringComparison.OrdinalIgnoreCase) >= 0
                || exception.Message.IndexOf("0x800408A4", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool PropertyDefExists(
            MFilesAPI.Vault vault,
            int propertyDefId)
        {
            // Only the listed not-found errors turn into false; any other exception from the
            // lookup propagates.
            try
            {
                _ = vault.PropertyDefOperations.GetPropertyDef(propertyDefId);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException ex) when (IsNotFoundError(ex))
            {
                return false;
            }
        }

        private static bool HasAutomaticValue(
            MFilesAPI.Vault vault,
            int propertyDefId)
        {
            // The def is fetched with no not-found handling here, and the call is made only for
            // ids that pass every earlier condition in the filter below, because &&
            // short-circuits.
            var propertyDef = vault.PropertyDefOperations.GetPropertyDef(propertyDefId);
            return propertyDef.AutomaticValueType != MFilesAPI.MFAutomaticValueType.MFAutomaticValueTypeNone;
        }

        /// <summary>
        /// On failure only IsValid is set, leaving PropertyValues null and PropertyValuesChanged
        /// false, so callers should read them only when IsValid is true.
        /// </summary>
        public class ValidationResult
        {
            public bool IsValid { get; set; }

            public bool PropertyValuesChanged { get; set; }

            public CyviRel.NewOutlook.VaultApplication.JsonTypes.PropertyValue[] PropertyValues { get; set; }
        }

        /// <summary>
        /// propertyDefsSetBySave may be null, and then no required def is excused because of the
        /// current save.
        /// </summary>
        public static ValidationResult Validate(
            MFilesAPI.Vault vault,
            int emailClassId,
            PropertyValue[] storedPropertyValues,
            string ruleIdentifierForLogging,
            ISet<int> propertyDefsSetBySave = null)
        {
            MFilesAPI.ObjectClass objectClass;
            try
            {
                objectClass = vault.ClassOperations.GetObjectClass(emailClassId);
            }
            catch (System.Runtime.InteropServices.COMException ex) when (IsNotFoundError(ex))
            {
                Logger.Warn($"Rule '{ruleIdentifierForLogging}': class {emailClassId} invalid. {ex.Message}");
                return new ValidationResult { IsValid = false };
            }

            if (objectClass.ObjectType != (int)MFilesAPI.MFBuiltInObjectType.MFBuiltInObjectTypeDocument)
            {
                Logger.Warn($"Rule '{ruleIdentifierForLogging}': class {emailClassId} is not a document class.");
                return new ValidationResult { IsValid = false };
            }

            // The full set of class defs is used later to keep stored values without a vault
            // lookup, while the required list drives the missing-value check.
            var currentPropertyDefIds = new HashSet<int>();
            var currentRequiredPropertyDefIds = new List<int>();
            foreach (MFilesAPI.AssociatedPropertyDef apd in objectClass.AssociatedPropertyDefs)
            {
                currentPropertyDefIds.Add(apd.PropertyDef);
                if (apd.Required)
                {
                    currentRequiredPropertyDefIds.Add(apd.PropertyDef);
                }
            }

            // A required def that was set by the current save and is absent from the stored values
            // does not count as missing.
            var storedPropertyDefIds = new HashSet<int>(storedPropertyValues.Select(pv => pv.PropertyDef));
            var valuedPropertyDefIds = new HashSet<int>(
                storedPropertyValues
                    .Where(pv => pv.Value != null && !pv.Value.IsNull)
                    .Select(pv => pv.PropertyDef));
            // The class's name def and the default class defs are never reported. For example,
            // required def 1020 listed in propertyDefsSetBySave and absent from
            // storedPropertyValues is excused. If 1020 is stored with a null value, it is still
            // reported, because the excuse needs the def to be absent.
            var requiredPropertyDefsWithoutValue = currentRequiredPropertyDefIds
                .Where(id => id != objectClass.NamePropertyDef
                    && !MFUtils.DefaultClassPropertyDefs.Contains(id)
                    && !valuedPropertyDefIds.Contains(id)
                    && !((propertyDefsSetBySave?.Contains(id) ?? false) && !storedPropertyDefIds.Contains(id))
                    // A required def with an automatic value is filled by the vault.
                    && !HasAutomaticValue(vault, id))
                .ToList();

            if (requiredPropertyDefsWithoutValue.Count > 0)
            {
                var missing = string.Join(",", requiredPropertyDefsWithoutValue);
                Logger.Warn($"Rule '{ruleIdentifierForLogging}': required property def(s) [{missing}] have no value.");
                return new ValidationResult { IsValid = false };
            }

            // Drop every stored value whose property def is neither on the class nor in the vault.
            var validPropertyValues = storedPropertyValues
                .Where(pv => currentPropertyDefIds.Contains(pv.PropertyDef) || PropertyDefExists(vault, pv.PropertyDef))
                .ToArray();
            // Where only removes items and keeps their order, so a shorter array means at least
            // one stored value was dropped.
            bool propertyValuesChanged = validPropertyValues.Length != storedPropertyValues.Length;
            if (propertyValuesChanged)
            {
                // Log the actually dropped ids, not all kept ids.
                var kept = new HashSet<int>(validPropertyValues.Select(pv => pv.PropertyDef));
                // Except yields distinct ids, so a dropped def stored twice is listed once.
                var dropped = string.Join(",", storedPropertyValues.Select(pv => pv.PropertyDef).Except(kept));
                Logger.Info($"Rule '{ruleIdentifierForLogging}': dropping stale property def(s) [{dropped}].");
            }

            // On success PropertyValues is always non-null, even when nothing was dropped.
            return new ValidationResult
            {
                IsValid = true,
                PropertyValuesChanged = propertyValuesChanged,
                PropertyValues = validPropertyValues
            };
        }
    }
}
