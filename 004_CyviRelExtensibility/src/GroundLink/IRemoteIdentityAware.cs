using System;

namespace CyviRel.Extensibility.GroundLink
{
	/// <summary>
	/// Signals the ConnectorKitContext to set a remote service GUID to a node.
	/// </summary>
	public interface IRemoteIdentityAware
	{
		/// <summary>
		/// Used by ConnectorKitContext for automatically setting the service GUID when node is created.
		/// </summary>
		Guid? RemoteServiceGuid { get; set; }
	}
}
