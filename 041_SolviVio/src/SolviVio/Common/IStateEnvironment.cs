namespace SolviVio.Common
{
    using MFilesAPI;

    /// <summary>
    /// Provides a state context interface.
    /// </summary>
    public interface IStateEnvironment : IEnvironment
    {
        /// <summary>
        /// Provides the state identifier.
        /// </summary>
        int StateID { get; }

        /// <summary>
        /// Provides the identifier of the next state.
        /// </summary>
        int InitialNextStateID { get; }

        /// <summary>
        /// Provides the property values. For a version editing context, this
        /// contains the object versions' existing properties. More properties
        /// can be acquired using <see cref="Vault.ObjectPropertyOperations" />.
        /// This is editable.
        /// </summary>
        PropertyValues PropertyValues { get; }
    }
}
