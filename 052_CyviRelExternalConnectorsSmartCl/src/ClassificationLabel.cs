using System;
using System.Text.RegularExpressions;
using CyviRel.ExternalConnectors.SmartClassifier.Indexer;
using SolviVio.Configuration.Logging;
using MFilesAPI;

namespace CyviRel.ExternalConnectors.SmartClassifier
{
    /// <summary>
    /// Represents a value-list backed label on a classification result
    /// </summary>
    public class ClassificationLabel
    {
        /// <summary>
        /// The vault level ID of the value-list that the ValueListItemId is a specific value in
        /// </summary>
        public int ValueListId { get; set; }

        /// <summary>
        /// The value-list item Id of the value associated with this label
        /// </summary>
        public int ValueListItemId { get; set; }

        /// <summary>
        /// The name/label of the value
        /// </summary>
        public string Label { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{this.Label} (Value List ID = {this.ValueListId}, " +
                $"Value List Item ID = {this.ValueListItemId})";
        }
    }

    /// <summary>
    /// Provides methods for serializing and deserializing classification labels
    /// </summary>
    public sealed class ClassificationLabelSerializer
    {
        /// <summary>
        /// Not anchored, so it matches the pattern anywhere in the string; callers pair it with a
        /// prefix check.
        /// </summary>
        private static readonly Regex LabelValidationRegex = new Regex(";;;MF;\\d+;\\d+", RegexOptions.Compiled);

        private const string Prefix = ";;;MF;";

        /// <summary>
        /// Label of the classifier's catch-all class for documents that fit no trained class.
        /// </summary>
        public const string JUNKDRAWER_CLASS_LABEL = "junkdrawer";

        /// <summary>
        /// Test if a string value can be deserialized to a <see cref="ClassificationLabel"/> object
        /// </summary>
        /// <param name="str">The string to test</param>
        /// <returns>True if the string can be deserialized to a <see cref="ClassificationLabel"/> object</returns>
        public static bool IsSerialized(string str)
        {
            // Throws on a null string. Example: ";;;MF;12;345" returns true, ";;;MF;12" returns
            // false.
            return str.StartsWith(Prefix) && LabelValidationRegex.IsMatch(str);
        }

        /// <summary>
        /// Serializes a <see cref="ClassificationLabel"/> object to a string value
        /// </summary>
        /// <param name="label">The label to serialize</param>
        /// <returns>A <see cref="string"/> value for a <see cref="ClassificationLabel"/> object</returns>
        public static string Serialize(ClassificationLabel label)
        {
            // Example: value list 12, item 345 gives ";;;MF;12;345". The label name is not stored.
            return Prefix + label.ValueListId + ";" + label.ValueListItemId;
        }

        /// <summary>
        /// Deserializes a <see cref="ClassificationLabel"/> object from its serialized string value
        /// </summary>
        /// <param name="str">The serialized string value to deserialize</param>
        /// <param name="parentLoggingContext"></param>
        /// <param name="rehydrate">Whether to re-fetch the label from the vault. Useful in cases
        /// where the label name has been changed since the label was serialized.</param>
        /// <param name="vault">The vault to use to re-fetch the label if <see cref="rehydrate"/> is true</param>
        /// <returns>The <see cref="ClassificationLabel"/> represented by the string</returns>
        /// <exception cref="Exception">Input was invalid or vault was invalid</exception>
        public static ClassificationLabel Deserialize(string str, ILoggingContext parentLoggingContext,
            bool rehydrate = false, IVault vault = null)
        {
            // Unlike IsSerialized, the prefix is not checked here, so the input is assumed to
            // start with the prefix when the split below runs.
            if (!LabelValidationRegex.IsMatch(str))
            {
                throw new Exception(
                    "Could not deserialize classification label.  Input is in incorrect format.");
            }

            // Example: ";;;MF;12;345" yields "12" and "345". int.Parse throws for digit runs
            // beyond the int range.
            var split = str.Substring(Prefix.Length).Split(';');
            var valueListId = int.Parse(split[0]);
            var valueListItemId = int.Parse(split[1]);

            var label = new ClassificationLabel { ValueListId = valueListId, ValueListItemId = valueListItemId };

            // Without rehydration, or without a vault, Label stays null.
            if (rehydrate && vault != null)
            {
                // One vault round trip per label; failures throw from here.
                var item = VaultOperationsApiExecuter.Execute(() => vault.ValueListItemOperations
                    .GetValueListItemByID(label.ValueListId, label.ValueListItemId), parentLoggingContext);
                label.Label = item.Name;
            }

            return label;
        }

        /// <summary>
        /// Tries to deserialize a string value to a <see cref="ClassificationLabel"/> object
        /// </summary>
        /// <param name="str">The serialized value to deserialize</param>
        /// <param name="rehydrate">Whether to re-fetch the label from the vault. Useful in cases
        /// where the label name has been changed since the label was serialized.
        /// Be aware that this will do a separate fetch operation for each label.
        /// It will be a bit slow.</param>
        /// <param name="vault">The vault to use to re-fetch the label if <see cref="rehydrate"/> is true</param>
        /// <param name="parentloggingContext"></param>
        /// <param name="classLabel">The <see cref="ClassificationLabel"/> being deserialized to.</param>
        /// <returns>True if <see cref="str"/> could be deserialized to a <see cref="ClassificationLabel"/> object</returns>
        public static bool TryDeserialize(string str, bool rehydrate, IVault vault, ILoggingContext parentloggingContext,
            out ClassificationLabel classLabel)
        {
            // classLabel is null whenever false is returned.
            classLabel = null;

            // Swallows every exception, including vault lookup failures during rehydration.
            try
            {
                classLabel = Deserialize(str, parentloggingContext, rehydrate, vault);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
