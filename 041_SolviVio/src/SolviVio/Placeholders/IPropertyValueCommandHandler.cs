namespace SolviVio.Placeholders
{
    using MFilesAPI;

    /// <summary>
    /// <see cref="IPlaceholderCommandHandler.ContextType"/> is determined by
    /// <see cref="PropertyDef.DataType"/>. This is provided for commands
    /// that need property value parameter resolution. For example, <see cref="DateTimeCommand"/>
    /// and <see cref="BooleanCommand"/> value resolution requires access to vault,
    /// value and def.
    /// </summary>
    public interface IPropertyValueCommandHandler : IPlaceholderCommandHandler
    {
        /// <summary>
        /// Property definition related to the context type data and property value.
        /// </summary>
        PropertyDef PropertyDef { get; }
    }
}
