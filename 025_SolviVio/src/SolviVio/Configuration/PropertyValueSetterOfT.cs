/*
 * Narrows the inherited setter value to a TypedValueSetter<TPlaceholders>, so TPlaceholders
 * decides which placeholders the editor offers for that property. The hiding Value property keeps
 * no storage of its own and reads and writes the base Value, so both views of an instance always
 * share one object.
 */
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration
{
    /// <inheritdoc cref="PropertyValueSetter" />
    /// <remarks>
    /// <inheritdoc cref="PropertyValueSetter" path="/remarks" />
    /// </remarks>
    /// <typeparam name="TPlaceholders">An <see cref="SolviVio.Configuration.Placeholders.IClientPlaceholderCommandsProvider"/> that determines the values available as placeholders for this setting.</typeparam>
    [Serializable]
    [DataContract]
    [JsonConfEditor(NameMember = nameof(Property))]
    public class PropertyValueSetter<TPlaceholders> : PropertyValueSetter
        where TPlaceholders : SolviVio.Configuration.Placeholders.IClientPlaceholderCommandsProvider, new()
    {
        /// <inheritdoc cref="PropertyValueSetter.Value" />
        /// <remarks><inheritdoc cref="PropertyValueSetter.Value" path="/remarks" /></remarks>
        [ValueSetter
        (
            AllowedModes = new TypedValueSettingMode[]
            {
                TypedValueSettingMode.Static,
                TypedValueSettingMode.SetToNULL
            },
            PropertyDefReferencePath = ".parent._children{.key == 'Property' }",
            Hidden = true,
            ShowWhen = ".parent._children{.key == 'Property' && .value != '' }"
        )]
        [DataMember(Order = 2, IsRequired = true)]
        public new TypedValueSetter<TPlaceholders> Value
        {
            // A null base value comes back as null. Anything else must be a
            // TypedValueSetter<TPlaceholders>, or the cast throws InvalidCastException.
            get => (TypedValueSetter<TPlaceholders>)base.Value;
            // Assigning through the base-typed property also changes what this getter returns.
            set => base.Value = value;
        }
    }
}
