namespace SolviVio.AppTasks
{
    /// <summary>
    /// Specifies which broadcasts are accepted, based on the server they were sent from.
    /// </summary>
    public enum BroadcastFilterMode
    {
        /// <summary>
        /// No filtering.
        /// </summary>
        None = 0,
        /// <summary>
        /// Only broadcasts sent by other servers.
        /// </summary>
        FromOtherServersOnly = 1,
        /// <summary>
        /// Only broadcasts sent by this server.
        /// </summary>
        FromThisServerOnly = 2,
        // Other names callers use for the members above.
        SkipBroadcastsFromThisNode = FromOtherServersOnly
    }
}
