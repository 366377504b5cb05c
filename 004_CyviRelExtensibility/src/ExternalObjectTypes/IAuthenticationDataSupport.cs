/*
 * Declares how an external object type instance, named by its instance id, takes authentication:
 * it lists the methods it supports for a given reason, receives data or a data store, and opens
 * connections.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Extensibility.ExternalObjectTypes
{
	public interface IAuthenticationDataSupport
	{
		/// <summary>
		/// The authentication data is optional and defaults to null when omitted.
		/// </summary>
		IExternalObjectTypeConnection OpenConnection(IOperationContext operationContext, string instanceId, AuthenticationData authenticationData = null);
		AuthenticationInfoCollection GetSupportedAuthentications(IOperationContext operationContext, string instanceId, AuthenticationReason reason);
		void SetAuthenticationData(string instanceId, AuthenticationData authenticationData);
		void SetAuthenticationDataStore(string instanceId, IAuthenticationDataStore authenticationDataStore);
	}
}
