namespace CyviRel.ServerBackends.Llm.Client.Chat
{
    /// <summary>
    /// Chat role.
    /// </summary>
    public enum ChatRole
    {
        /// <summary>
        /// System role.
        /// </summary>
        System,

        /// <summary>
        /// User role.
        /// </summary>
        User,

        /// <summary>
        /// Assistant role.
        /// </summary>
        Assistant,

        /// <summary>
        /// Tool role.
        /// </summary>
        Tool
    }
}
