/*
 * Describes a command that a domain node offers beyond the built-in ones, as returned by
 * IConfigurationDomainNode.GetCommands. CreateCommandMethodSource addresses such a command by its
 * ID string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.JsonEditor;
using MFilesAPI;

namespace SolviVio.Configuration.AdminConfigurations
{
	public class CustomDomainCommand
	{
		public string ID { get; set; }
		
		public string DisplayName { get; set; }

		public string HelpText { get; set; }

		/// <summary>
		/// Delegate that runs the command with the request context and the ClientOperations value
		/// supplied with it.
		/// </summary>
		public Action<IConfigurationRequestContext, ClientOperations> Execute { get; set; }

		public List<ICommandLocation> Locations { get; set; }
		
		public string ConfirmMessage { get; set; }

		public string ChangesPendingConfirmMessage { get; set; }
		
		public bool Blocking { get; set; }
	}
}
