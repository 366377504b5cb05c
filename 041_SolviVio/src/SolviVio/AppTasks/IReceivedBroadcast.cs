namespace SolviVio.AppTasks
{
    /// <summary>
    /// Basic information about the received broadcast.
    /// </summary>
    public interface IReceivedBroadcast
    {
        /// <summary>
        /// Application broadcast message received from another server.
        /// </summary>
        MFilesAPI.ApplicationBroadcastMessage Message { get; }

        /// <summary>
        /// Task directive to execute.
        /// </summary>
        BroadcastDirective Directive { get; }
    }

    /// <summary>
    /// Information about the received broadcast of the certain directive.
    /// </summary>
    /// <typeparam name="TDirective">Broadcast directive type.</typeparam>
    public interface IReceivedBroadcast<TDirective> : IReceivedBroadcast
        where TDirective : BroadcastDirective
    {
        /// <summary>
        /// Task directive to execute.
        /// </summary>
        new TDirective Directive { get; }
    }
}
