using SolviVio.Common;
using SolviVio.Configuration.Placeholders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// Helper class for generating client commands.
	/// </summary>
	public class ClientPlaceholderCommandGenerator
	{
		/// <summary>
		/// Computes the information for clients for the given command and display name.
		/// </summary>
		/// <param name="commandName">The name of the command.</param>
		/// <param name="displayName">The display name for the command.</param>
		/// <param name="handler">The command handler to be registered.</param>
		public virtual IEnumerable<ClientPlaceholderCommand> GenerateClientDefinitionsForCommandHandler(
			string commandName,
			string displayName,
			PlaceholderCommandHandler handler
		)
		{
			// Validate parameters.
			if (string.IsNullOrWhiteSpace(commandName))
				throw new ArgumentNullException(nameof(commandName));
			// Whitespace-only names are rejected as if null, so a blank display name fails early
			// rather than reaching clients.
			if (string.IsNullOrWhiteSpace(displayName))
				throw new ArgumentNullException(nameof(displayName));
			// Checked after the whitespace test, so index zero always exists here.
			if (!char.IsLetter(commandName[0]))
				throw new ArgumentException("Must start with a letter.", nameof(commandName));
			if (null == handler)
				throw new ArgumentNullException(nameof(handler));

			// Start creating the command info.
			var cmdTypes = handler.GetSupportedTypes();
			// Simple use gets its own definition, separate from block-style types, so clients can
			// tell the plain form apart.
			if (cmdTypes.Contains(PlaceholderLevelType.Simple))
			{
				yield return new ClientPlaceholderCommand
				{
					Command = commandName,
					Name = displayName,
					CommandTypes = ClientPlaceholderCommand.Types.Simple,
					InputTypes = handler.AcceptsContextTypes.Select(t => (SolviVio.Configuration.Placeholders.ExpansionContextType)t).ToArray(),
					OutputType = (SolviVio.Configuration.Placeholders.ExpansionContextType)handler.ContextType
				};
			}
			// Every level type above Simple is grouped into one definition; a handler supporting
			// both kinds yields two entries with the same command name.
			if (cmdTypes.Any(t => t > PlaceholderLevelType.Simple))
			{
				yield return new ClientPlaceholderCommand
				{
					Command = commandName,
					Name = displayName,
					CommandTypes = cmdTypes.Where(t => t > PlaceholderLevelType.Simple).Select(t => (SolviVio.Configuration.Placeholders.PlaceholderLevelType)t).ToList(),
					InputTypes = handler.AcceptsContextTypes.Select(t => (SolviVio.Configuration.Placeholders.ExpansionContextType)t).ToArray(),
					OutputType = (SolviVio.Configuration.Placeholders.ExpansionContextType)handler.ContextType
				};
			}
		}
	}
}
