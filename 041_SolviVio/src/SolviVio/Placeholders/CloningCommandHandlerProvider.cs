using System;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Basic implementation of <see cref="IPlaceholderCommandProvider"/> that clones provided prototypes. 
    /// </summary>
    public class CloningCommandHandlerProvider
        : IPlaceholderCommandProvider
    {
        /// <summary>
        /// The target command to handle.
        /// </summary>
        public string Command { get; private set; }

        /// <summary>
        /// The display name for the command. Optional.
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// The handler that this class will clone.
        /// </summary>
        public IClonablePlaceholderCommandHandler Handler { get; private set; }

        /// <summary>
        /// Constructs a new provider given a particular command and handler.
        /// </summary>
        /// <param name="command">The command to use. Must start with a letter and won't be trimmed.</param>
        /// <param name="handler">The command handler to clone.</param>
        public CloningCommandHandlerProvider(
            string command,
            IClonablePlaceholderCommandHandler handler
        )
            : this(command, null, handler)
        { }


        /// <summary>
        /// Constructs a new provider given a particular command and handler.
        /// </summary>
        /// <param name="command">The command to use. Must start with a letter and won't be trimmed.</param>
        /// <param name="displayName">The name to display for the user. If you're not sure, use same as command, but with camelcase.</param>
        /// <param name="handler">The command handler to clone.</param>
        public CloningCommandHandlerProvider(
            string command,
            string displayName,
            IClonablePlaceholderCommandHandler handler
        )
        {
            // A whitespace-only command is rejected with the same exception as null.
            if (string.IsNullOrWhiteSpace(command))
                throw new ArgumentNullException(nameof(command));
            // Only the first character is checked; the command is stored untrimmed, so leading
            // whitespace fails this test.
            if (!char.IsLetter(command[0]))
                throw new ArgumentException("Must start with a letter.", nameof(command));

            this.Command = command;
            // May be null when the two-argument constructor is used; no fallback to the command is
            // applied.
            this.DisplayName = displayName;
            // The handler is not null-checked here, so a null handler only fails later when a
            // clone is requested.
            this.Handler = handler;
        }

        /// <summary>
        /// Retrieve a new instance of the command handler by cloning the existing one.
        /// </summary>
        public PlaceholderCommandHandler GetHandler()
        {
            // Each call returns a fresh clone, so state set on one handler during expansion is not
            // shared with later expansions.
            return Handler.Clone();
        }
    }
}
