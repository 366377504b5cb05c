// Stands in for the server's host-side request objects (extensibility hosting library): the object
// version, folder, user and user group data requests the server fills in before it calls a connector session.
// The request parts' setters are the contracts' internal ones, which the server sets as their
// friend assembly does; here they are set through reflection.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Extensibility.Hosting.ExternalRepositories
{
	internal static class RequestParts
	{
		internal static void Set( object target, string property, object value )
		{
			target.GetType().GetProperty( property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic )
				.SetValue( target, value );
		}

		internal static ReadOnlyCollection<string> List( IEnumerable<string> values ) =>
			new ReadOnlyCollection<string>( ( values ?? Enumerable.Empty<string>() ).ToList() );
	}

	/// <summary>
	/// The data the server asks of objects, for the connection of the given declaration.
	/// </summary>
	public class HostObjectVersionDataRequest : ObjectVersionDataRequest
	{
		public RepositoryConnectorDeclaration Declaration { get; }

		public HostObjectVersionDataRequest( RepositoryConnectorDeclaration declaration, IReadOnlyList<string> mappedTypes, IReadOnlyList<string> mappedProperties )
		{
			this.Declaration = declaration;
			RequestParts.Set( this.ObjectVersionInfo, nameof( ObjectVersionInfoRequest.MappedTypes ), RequestParts.List( mappedTypes ) );
			RequestParts.Set( this.Properties, nameof( ObjectPropertiesRequest.MappedProperties ), RequestParts.List( mappedProperties ) );
			RequestParts.Set( this.Properties, nameof( ObjectPropertiesRequest.RequestedProperties ), RequestParts.List( mappedProperties ) );
		}

		public void SetObjectInfoRequest( RequestPartUsage usage ) => RequestParts.Set( this.ObjectVersionInfo, nameof( RequestPart.Usage ), usage );

		public void SetLocationRequest( RequestPartUsage usage ) => RequestParts.Set( this.Location, nameof( RequestPart.Usage ), usage );

		public void SetPropertiesRequest( RequestPartUsage usage ) => RequestParts.Set( this.Properties, nameof( RequestPart.Usage ), usage );

		public void SetPermissionsRequest( RequestPartUsage usage ) => RequestParts.Set( this.Permissions, nameof( RequestPart.Usage ), usage );

		public void SetIndexingInfoRequest( RequestPartUsage usage ) => RequestParts.Set( this.IndexingInfo, nameof( RequestPart.Usage ), usage );
	}

	/// <summary>
	/// The data the server asks of folders, with the object data request for their contents.
	/// </summary>
	public class HostFolderDataRequest : FolderDataRequest
	{
		public RepositoryConnectorDeclaration Declaration { get; }

		public HostFolderDataRequest( RepositoryConnectorDeclaration declaration )
		{
			this.Declaration = declaration;
		}

		public void SetPermissionsRequest( RequestPartUsage usage ) => RequestParts.Set( this.Permissions, nameof( RequestPart.Usage ), usage );

		public void SetObjectDataRequest( RequestPartUsage usage, HostObjectVersionDataRequest request )
		{
			RequestParts.Set( this.ObjectData, nameof( RequestPart.Usage ), usage );
			RequestParts.Set( this.ObjectData, nameof( FolderObjectDataRequest.Request ), request );
		}
	}

	/// <summary>
	/// The data the server asks of a user.
	/// </summary>
	public class HostUserDataRequest : UserDataRequest
	{
	}

	/// <summary>
	/// The data the server asks of a user group.
	/// </summary>
	public class HostUserGroupDataRequest : UserGroupDataRequest
	{
	}
}
