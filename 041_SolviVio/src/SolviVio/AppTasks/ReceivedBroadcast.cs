using System;
using MFilesAPI;

namespace SolviVio.AppTasks
{
    /// <summary>
    /// Represents information about a received broadcast.
    /// </summary>
    internal abstract class ReceivedBroadcast : IReceivedBroadcast
    {
        /// <summary>
        /// Indicates the the vault message received by M-Files.
        /// </summary>
        public ApplicationBroadcastMessage Message { get; }

        /// <summary>
        /// The directive for the message.
        /// </summary>
        public BroadcastDirective Directive { get; }

        /// <summary>
        /// Creates a new instance of the received broadcast.
        /// </summary>
        /// <param name="message">The message received from M-Files.</param>
        /// <param name="directive">The directive for the message.</param>
        public ReceivedBroadcast(ApplicationBroadcastMessage message, BroadcastDirective directive)
        {
            // Validate the parameters.
            Message = message ?? throw new ArgumentNullException(nameof(message));
            // Both arguments are required; the generic subclass also keeps the same directive in
            // its typed property.
            Directive = directive ?? throw new ArgumentNullException(nameof(directive));
        }
    }

    /// <summary>
    /// Represents information about a received broadcast.
    /// </summary>
    /// <remarks>This class is generic to support more advanced directive usage.</remarks>
    internal class ReceivedBroadcast<TDirective>
        : ReceivedBroadcast, IReceivedBroadcast<TDirective>
        where TDirective : BroadcastDirective
    {
        /// <summary>
        /// The specialized directive for this broadcast.
        /// </summary>
        public new TDirective Directive { get; }

        /// <summary>
        /// Creates a new instance of the received broadcast.
        /// </summary>
        /// <param name="message">The message received from M-Files.</param>
        /// <param name="directive">The directive for the message.</param>
        public ReceivedBroadcast(ApplicationBroadcastMessage message, TDirective directive)
            : base(message, directive)
        {
            // Assign properties.
            this.Directive = directive;
        }
    }
}
