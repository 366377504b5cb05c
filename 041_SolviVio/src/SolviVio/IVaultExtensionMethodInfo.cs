using SolviVio.Common;
using SolviVio.Core;
using MFilesAPI;

namespace SolviVio
{
	/// <summary>
	/// An interface defining a wrapper around a vault extension method implementation,
	/// for use by the attachment point for the application ("VaultApplication").
	/// </summary>
	public interface IVaultExtensionMethodInfo
		: IMethodInfoBase
	{
		/// <summary>
		/// Executes the method and returns a string to indicate whether the method was executed.
		/// </summary>
		/// <param name="environment">
		/// The environment of the current event handler.
		/// </param>
		/// <param name="trace">
		/// Execution trace information, to support a trace log.
		/// </param>
		/// <returns>
		/// Returns the string that can be retrieved later using <see cref="MFilesAPI.Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod"/>.
		/// </returns>
		string Execute(EventHandlerEnvironment environment, IExecutionTrace trace);

		/// <summary>
		/// Executes the method and returns a string to indicate whether the method was executed.
		/// </summary>
		/// <param name="environment">
		/// The environment of the current event handler.
		/// </param>
		/// <param name="trace">
		/// Execution trace information, to support a trace log.
		/// </param>
		/// <returns>
		/// Returns the string that can be retrieved later using <see cref="MFilesAPI.Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod"/>.
		/// </returns>
		AnonymousExtensionMethodResult ExecuteAnonymous(EventHandlerEnvironment environment, IExecutionTrace trace);

		/// <summary>
		/// Whether the extension method has a separate event handler proxy or is attached to an existing one.
		/// </summary>
		bool HasSeparateEventHandlerProxy { get; }

		/// <summary>
		/// Indicates the type of user identity to use when re-running the event handler.
		/// </summary>
		/// <remarks>
		/// Not used when <see cref="HasSeparateEventHandlerProxy"/> is <see langword="false"/>.
		/// </remarks>
		EventHandlerVaultUserIdentity VaultUserIdentity { get; }
		/// <summary>
		/// This reports the kind of server handler the method is registered under.
		/// </summary>
		MFEventHandlerType GetEventHandlerType { get; }
	}
}
