using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Status of a single connection or index.
    /// </summary>
    [Serializable]
    public class ConnectionStatus
    {
        /// <summary>
        /// Connection ID to which this information relates to.
        /// </summary>
        public String ConnectionId { get; set; }

        /// <summary>
        /// State of the connection / index  (enabled / disabled with reason).
        /// </summary>
        public ConnectionState State { get; set; }

        /// <summary>
        /// If disabled, this may contain information of why the connection is disabled.
        /// </summary>
        public String Reason { get; set; }

        /// <summary>
        /// Whether <see cref="Reason"/> has a reason for being disabled, if it is disabled.
        /// </summary>
        public bool HasReason
        {
            get
            {
                // An empty string counts the same as null, so it never reports a reason.
                return !string.IsNullOrEmpty(Reason);
            }
        }

        /// <summary>
        /// Creates a new connection status for enabled state.
        /// </summary>
        public static ConnectionStatus CreateEnabled(string connectionId)
        {
            // An enabled status never carries a reason.
            return new ConnectionStatus(connectionId, ConnectionState.Enabled, reason: null);
        }

        /// <summary>
        /// Creates a new connection status for disabled state <i>without</i> a reason.
        /// </summary>
        /// <remarks>If you want to create a status with reason, use <see cref="CreateDisabledWithReason"/>.</remarks>
        /// <param name="connectionId">Connection ID.</param>
        /// <param name="state">State. State should <i>not</i> be <see cref="ConnectionState.Enabled"/>.</param>
        public static ConnectionStatus CreateDisabled(string connectionId, ConnectionState state)
        {
            // Only disabled states that make sense without a reason are accepted here; every other
            // value falls through to the default branch.
            switch (state)
            {
                case ConnectionState.Enabled:
                    throw new ArgumentException("Call ConnectionStatus.CreatedEnabled instead.");
                // Unresponsive must always carry a reason, so it is rejected here and is only
                // valid through CreateDisabledWithReason.
                case ConnectionState.Unresponsive:
                    throw new ArgumentException($"{nameof(ConnectionState)}.{nameof(ConnectionState.Unresponsive)} requires reason. Call ConnectionStatus.CreateDisabledWithReason instead.");
                default:
                    return new ConnectionStatus(connectionId, state, reason: null);
            }
        }

        /// <summary>
        /// Creates a new connection status for disabled state with a reason.
        /// </summary>
        /// <param name="connectionId">Connection ID.</param>
        /// <param name="state">State. Should <i>not</i> be <see cref="ConnectionState.Enabled"/>.</param>
        /// <param name="reason">Reason why the connection/index is disabled.</param>
        public static ConnectionStatus CreateDisabledWithReason(string connectionId, ConnectionState state, string reason)
        {
            if (ConnectionState.Enabled == state)
            {
                throw new ArgumentException("Call ConnectionStatus.CreatedEnabled instead.");
            }

            // An empty reason is rejected the same way as a null one, so HasReason is always true
            // for a status built here.
            if (string.IsNullOrEmpty(reason))
            {
                throw new ArgumentNullException(nameof(reason));
            }

            return new ConnectionStatus(connectionId, state, reason);
        }

        /// <summary>
        /// The constructor is private so every instance goes through the factories and their state
        /// and reason checks.
        /// </summary>
        private ConnectionStatus(string connectionId, ConnectionState state, string reason)
        {
            this.ConnectionId = connectionId;
            this.State = state;
            this.Reason = reason;
        }
    }
}
