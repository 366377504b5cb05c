namespace SolviVio.Core
{
    /// <summary>
    /// Specifies under which identity the vault is accessed in an event handler.
    /// </summary>
    public enum EventHandlerVaultUserIdentity
    {
        /// <summary>
        /// Default identity.
        /// </summary>
        Default = 0,
        /// <summary>
        /// Server identity.
        /// </summary>
        Server = 1,
        /// <summary>
        /// Identity of the user.
        /// </summary>
        User = 2,
        /// <summary>
        /// Identity of the user where available.
        /// </summary>
        PreferUser = 3,
        // Other names callers use for the members above.
        ApplicationIdentityIfAvailable = Server,
        NamedVaultUser = User,
        PermanentUserIdentity = Server,
        Vault = Default
    }
}
