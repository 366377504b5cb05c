namespace SolviVio.Common
{
    using MFilesAPI;

    /// <summary>
    /// Provides stateTransition context interface.
    /// </summary>
    public interface IStateTransitionEnvironment : IEnvironment
    {
        /// <summary>
        /// Provides the state identifier of current state.
        /// </summary>
        int StateID { get; }

        /// <summary>
        /// Provides the state identifier of the state transitioning.
        /// </summary>
        int StateTransitionID { get; }

        /// <summary>
        /// Provides the state identifier that will be the next state. The value
        /// can be modified in the callback.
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
