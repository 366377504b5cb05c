namespace SolviVio.Common
{
    using MFilesAPI;

    /// <summary>
    /// Provides property context interface.
    /// </summary>
    public interface IPropertyEnvironment : IEnvironment
    {
        /// <summary>
        /// Provides the property value for <see cref="PropertyValueType.LastUsed"/>.
        /// This is editable.
        /// </summary>
        TypedValue LastUsed { get; }

        /// <summary>
        /// Provides the property definition.
        /// </summary>
        PropertyDef PropertyDefinition { get; }

        /// <summary>
        /// Provides the current property value.
        /// This is editable.
        /// </summary>
        PropertyValue PropertyValue { get; }
    }
}
