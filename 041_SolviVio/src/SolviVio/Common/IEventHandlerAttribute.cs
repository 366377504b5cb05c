namespace SolviVio.Common
{
    using MFilesAPI;

    /// <summary>
    /// Provides a contract that a .NET method can fulfill to be
    /// considered an <see cref="IEventHandlerAttribute"/>.
    /// </summary>
    public interface IEventHandlerAttribute
    {
        /// <summary>
        /// Event type
        /// </summary>
        MFEventHandlerType EventType { get; }

        /// <summary>
        /// Some event handlers may be mapped to multiple
        /// M-Files event types. This method is called with
        /// the current event context to ensure that the
        /// event handler is compatible.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <returns>True if matches, false otherwise.</returns>
        bool MatchesEnvironment(IEventHandlerEnvironment context);
    }
}
