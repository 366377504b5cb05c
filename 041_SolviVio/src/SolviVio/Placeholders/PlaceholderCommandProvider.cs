using SolviVio.Configuration.Placeholders;
using System;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// Creates a new handler per GetHandler call, because a handler can be initialized only once.
	/// </summary>
	public sealed class PlaceholderCommandProvider<T> : IPlaceholderCommandProvider
		where T : PlaceholderCommandHandler, new()
	{
		/// <summary>
		/// The command this handler was registered for.
		/// </summary>
		public string Command { get; private set; }
		public string DisplayName { get; private set; }

		/// <summary>
		/// Creates a new command handler wrapper.
		/// </summary>
		/// <param name="command">The command to register.</param>
		public PlaceholderCommandProvider(string command, string displayName = null)
		{
			// Rejects null, empty and whitespace-only names.
			if (string.IsNullOrWhiteSpace(command))
				throw new ArgumentNullException(nameof(command));
			// For example "date" and ".name" are accepted, while "1x" throws.
			if (!char.IsLetter(command[0]) && command[0] != '.')
				throw new ArgumentException("Must start with a letter or period.", nameof(command));
			Command = command;
			DisplayName = displayName;
		}

		/// <summary>
		/// Gets an instance of the handler.
		/// </summary>
		public PlaceholderCommandHandler GetHandler()
		{
			// Needs the parameterless constructor required by the new() constraint.
			return new T();
		}
	}
}
