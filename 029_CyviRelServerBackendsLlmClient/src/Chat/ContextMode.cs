namespace CyviRel.ServerBackends.Llm.Client.Chat
{
    /// <summary>
    /// Chat context modes.
    /// </summary>
    public enum ContextMode
    {
        /// <summary>
        /// No context.
        /// </summary>
        NoContext = 0,

        /// <summary>
        /// Selected objects.
        /// </summary>
        SelectedObjects = 1,

        /// <summary>
        /// Search results.
        /// </summary>
        SearchResults = 2,

        /// <summary>
        /// View.
        /// </summary>
        View = 3
    }
}
