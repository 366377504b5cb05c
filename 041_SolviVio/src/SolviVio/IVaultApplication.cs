using SolviVio.Common;
using SolviVio.Configuration;
using MFilesAPI;

namespace SolviVio
{
	/// <summary>
	/// The basic interface for a vault application, which supports installation,
	/// management and dispatching of any method that it exposes - like event handlers
	/// or extension methods.
	/// </summary>
	/// <remarks>
	/// This follows a somewhat common pattern of having an application class/object
	/// that is suitable as 1 per vault application. All content that is related to
	/// a specific vault should be cached with the specific vault key. However, any 
	/// other content should be separated into more specialized objects.
	/// </remarks>
	public interface IVaultApplication
	{
		/// <summary>
		/// The permanent vault that represents this vault application.
		/// </summary>
		Vault PermanentVault { get; }

		/// <summary>
		/// The object that is used to validate metadata structures against
		/// the server.
		/// </summary>
		IMetadataStructureValidator MetadataStructureValidator { get;}

		/// <summary>
		/// The object that is used to store local configuration.
		/// </summary>
		IConfigurationStorage ConfigurationStorage { get;}
		
		/// <summary>
		/// The object that receives execution trace information.
		/// </summary>
		IExecutionTrace ExecutionTracer { get; }

		/// <summary>
		/// The definition for this vault application.
		/// </summary>
		ApplicationDefinition ApplicationDefinition { get; }

		/// <summary>
		/// The indentifier for this vault application.
		/// </summary>
		string EventSourceIdentifier { get; }

		/// <summary>
		/// The status of the application.
		/// </summary>
		ApplicationRunningStatus ApplicationRunningStatus { get; }

		/// <summary>
		/// Runs application installation.
		/// </summary>
		/// <param name="vault">Vault to install application in.</param>
		void Install(Vault vault);

		/// <summary>
		/// Runs application deinstallation.
		/// </summary>
		/// <param name="vault">Vault to deinstall application from.</param>
		void Uninstall(Vault vault);

		/// <summary>
		/// Initializes the application.
		/// </summary>
		/// <param name="vault">The vault.</param>
		void Initialize(Vault vault);

		/// <summary>
		/// Finishes and starts all operations.
		/// </summary>
		/// <param name="vault">The vault.</param>
		void StartOperations(Vault vault);

		/// <summary>
		/// Uninitializes the application.
		/// </summary>
		/// <param name="vault">The vault.</param>
		void Uninitialize(Vault vault);
	}
}
