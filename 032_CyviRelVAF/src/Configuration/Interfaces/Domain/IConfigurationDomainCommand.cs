namespace SolviVio.Configuration.Interfaces.Domain
{
	using System.Collections.Generic;

	/// <summary>
	/// Describes a configuration domain command - that is, some action the client application
	/// can use.
	/// </summary>
	public interface IConfigurationDomainCommand
	{
		/// <summary>
		/// Gets or sets the command identifier for this command.
		/// </summary>
		/// <remarks>
		/// The ID must be unique within both the domain (i.e. there's only one command - whatever its type, ie ConfigurationDataFunctionDefinition, ConfigurationViewDefinition, or ConfigurationScriptDefinition - using a given ID)
		/// and within the application (i.e. two commands cannot use the same ID even if they are within different domains).
		/// </remarks>
		string ID { get; set; }

		/// <summary>
		/// Gets the display name of this command.
		/// </summary>
	    string DisplayName { get; }

		/// <summary>
		/// Gets or sets the help text providing details about this command.
		/// </summary>
		string HelpText { get; set; }

		/// <summary>
		/// Gets or sets a reference to the method invoked when the command is executed.
		/// The default value is targetted to the OnExecuteConfigurationDomainCommand method.
		/// </summary>
		MethodSourceDefinition ExtensionMethod { get; set; }

		/// <summary>
		/// A list of command locations to show this command.
		/// </summary>
		List<ICommandLocation> Locations { get; set; }

		/// <summary>
		/// A message to confirm before running the command.
		/// </summary>
		string ConfirmMessage { get; set; }
	}

	/// <summary>
	/// Defines a location for a command.
	/// </summary>
	public interface ICommandLocation
	{
		/// <summary>
		/// Only a getter is required. Undefined is the first member and therefore the enum's
		/// default value, so a location whose container was never assigned reports Undefined. Older
		/// clients may ignore such a location.
		/// </summary>
		CommandContainer Container { get; }
	}
}
