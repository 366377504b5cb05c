using System;

namespace SolviVio.Common
{
	/// <summary>
	/// Attribute used for the vault extension methods.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class VaultExtensionMethodAttribute
		: Attribute
		, IEventHandlerAttribute
	{
		/// <summary>
		/// The event type to apply to.
		/// </summary>
		public MFilesAPI.MFEventHandlerType EventType { get; private set; }

		/// <summary>
		/// Filter to dismiss the ones not matching the cases.
		/// </summary>
		public string Filter { get; set; }

		/// <summary>
		/// Checks if the environment matches the expectations of the attribute.
		/// </summary>
		/// <param name="context">Pass the event handler environment.</param>
		/// <returns>True if the environment matches the expectations, false otherwise.</returns>
		public bool MatchesEnvironment(IEventHandlerEnvironment context)
		{
			// Filter set?
			if (this.Filter == null)
				return true;

			// Does the first input parameter match the filter?
			if (context.InputParams != null && context.InputParams.Count > 0)
			{
				// Only the first input parameter is compared, and case is ignored.
				if (context.InputParams[0].Equals(this.Filter, StringComparison.InvariantCultureIgnoreCase))
					return true;
			}

			// A filter is set, but the input has no parameters or the first one differs.
			return false;
		}

		/// <summary>
		/// The required vault access level.
		/// </summary>
		public MFilesAPI.MFVaultAccess RequiredVaultAccess { get; set; }

		/// <summary>
		/// The permission required to execute the method.
		/// </summary>
		public Core.MFExtensionPermission ExecutionPermission { get; set; }

		/// <summary>
		/// Whether the extension method has a separate event handler proxy.
		/// </summary>
		public bool HasSeparateEventHandlerProxy { get; set; }

		/// <summary>
		/// Which vault user identity to process the request with.
		/// </summary>
		public Core.EventHandlerVaultUserIdentity VaultUserIdentity { get; set; }
		
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="filter">After an event type filter is applied, each event handler method with a 'filter'
		/// will be applied to the input_param (e.g. the vault extension method / action handler name) with a matching filter string.
		/// </param>
		public VaultExtensionMethodAttribute(string filter)
		{
			// A null filter makes MatchesEnvironment accept every call.
			this.Filter = filter;
			// By default, read access to the vault is required.
			this.RequiredVaultAccess = MFilesAPI.MFVaultAccess.MFVaultAccessRead;
			this.EventType = MFilesAPI.MFEventHandlerType.MFEventHandlerVaultExtensionMethod;
			this.HasSeparateEventHandlerProxy = true;
			this.VaultUserIdentity = Core.EventHandlerVaultUserIdentity.Default;
		}
	}

	/// <summary>
	/// Attribute used for the vault anonymous extension methods.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class VaultAnonymousExtensionMethodAttribute
		: Attribute
		, IEventHandlerAttribute
	{
		/// <summary>
		/// The event type to apply to.
		/// </summary>
		public MFilesAPI.MFEventHandlerType EventType { get; private set; }

		/// <summary>
		/// Filter to dismiss the ones not matching the cases.
		/// </summary>
		public string Filter { get; set; }

		/// <summary>
		/// Checks if the environment matches the expectations of the attribute.
		/// </summary>
		/// <param name="context">Pass the event handler environment.</param>
		/// <returns>True if the environment matches the expectations, false otherwise.</returns>
		public bool MatchesEnvironment(IEventHandlerEnvironment context)
		{
			// This attribute cannot be matched through this interface. Any call to this method
			// throws.
			throw new NotSupportedException("Checking the event handler environment not supported for VaultAnonymousExtensionMethod attribute.");
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="filter">After an event type filter is applied, each event handler method with a 'filter'
		/// will be applied to the input_param (e.g. the vault extension method / action handler name) with a matching filter string.
		/// </param>
		public VaultAnonymousExtensionMethodAttribute(string filter)
		{
			// No filter handling is done here beyond storing the value.
			this.EventType = MFilesAPI.MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod;
			this.Filter = filter;
		}
	}
}
