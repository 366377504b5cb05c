// Stands in for the version 3 Microsoft Graph client library (Microsoft.Graph): the request
// builders, pages and entities that the directory synchronization calls, answered from the
// in-memory tenant registered under the client's base URL. Every request is authenticated through
// the client's authentication provider and needs a token the tenant issued.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using InMemoryDirectory;

namespace Microsoft.Graph
{
	public interface IAuthenticationProvider
	{
		Task AuthenticateRequestAsync( HttpRequestMessage request );
	}

	public delegate Task AuthenticateRequestAsyncDelegate( HttpRequestMessage request );

	public class DelegateAuthenticationProvider : IAuthenticationProvider
	{
		public DelegateAuthenticationProvider( AuthenticateRequestAsyncDelegate authenticateRequestAsyncDelegate )
		{
			AuthenticateRequestAsyncDelegate = authenticateRequestAsyncDelegate;
		}

		public AuthenticateRequestAsyncDelegate AuthenticateRequestAsyncDelegate { get; set; }

		public Task AuthenticateRequestAsync( HttpRequestMessage request ) => AuthenticateRequestAsyncDelegate( request );
	}

	public class Option
	{
		public Option( string name, string value ) { Name = name; Value = value; }
		public string Name { get; }
		public string Value { get; }
	}

	public class QueryOption : Option
	{
		public QueryOption( string name, string value ) : base( name, value ) { }
	}

	public class ServiceException : Exception
	{
		public ServiceException( string code, string message ) : base( code + ": " + message ) { Code = code; }
		public string Code { get; }
	}

	public class Entity
	{
		public string Id { get; set; }
		public IDictionary<string, object> AdditionalData { get; set; }
	}

	public class DirectoryObject : Entity { }

	public class User : DirectoryObject
	{
		public string DisplayName { get; set; }
		public string UserPrincipalName { get; set; }
		public string Mail { get; set; }
		public IEnumerable<string> OtherMails { get; set; }
	}

	public class Group : DirectoryObject
	{
		public string DisplayName { get; set; }
	}

	public class Domain : Entity
	{
		public bool? IsVerified { get; set; }
	}

	public class GraphServiceClient
	{
		public GraphServiceClient( string baseUrl, IAuthenticationProvider authenticationProvider )
		{
			BaseUrl = baseUrl;
			AuthenticationProvider = authenticationProvider;
		}

		public string BaseUrl { get; }
		public IAuthenticationProvider AuthenticationProvider { get; }

		public IGraphServiceDomainsCollectionRequestBuilder Domains => new CollectionRequestBuilder<Domain>( this, "/domains", t => t.Domains.Select( d => new Domain { Id = d.Name, IsVerified = d.IsVerified } ) );
		public IGraphServiceUsersCollectionRequestBuilder Users => new CollectionRequestBuilder<User>( this, "/users", t => t.Users.Select( ToUser ) );
		public IGraphServiceGroupsCollectionRequestBuilder Groups => new GroupsRequestBuilder( this );

		internal static User ToUser( TenantUser u ) => new User { Id = u.Id, DisplayName = u.DisplayName, UserPrincipalName = u.UserPrincipalName, Mail = u.Mail, OtherMails = u.OtherMails.ToList(), AdditionalData = new Dictionary<string, object>() };
		internal static Group ToGroup( TenantGroup g ) => new Group { Id = g.Id, DisplayName = g.DisplayName, AdditionalData = new Dictionary<string, object>() };

		/// <summary>Authenticates a request the way the service does and gives the tenant that answers it.</summary>
		internal async Task<Tenant> SendAsync( string path, CancellationToken cancellationToken )
		{
			var request = new HttpRequestMessage( HttpMethod.Get, BaseUrl.TrimEnd( '/' ) + path );
			// This request only goes to the authentication provider and is never sent. The library
			// sends it over HTTP, but here the answer comes from the in-memory tenant whatever the
			// path, so only the Authorization header has any effect.
			await AuthenticationProvider.AuthenticateRequestAsync( request ).ConfigureAwait( false );
			cancellationToken.ThrowIfCancellationRequested();
			var tenant = Tenant.Find( BaseUrl );
			if( tenant == null )
				throw new HttpRequestException( "No such host is known: " + BaseUrl );
			var authorization = request.Headers.Authorization;
			if( authorization == null || !string.Equals( authorization.Scheme, "bearer", StringComparison.OrdinalIgnoreCase ) || !tenant.IsIssued( authorization.Parameter ) )
				throw new ServiceException( "InvalidAuthenticationToken", "Access token is empty or not valid." );
			return tenant;
		}
	}

	public interface IGraphServiceDomainsCollectionRequestBuilder { IGraphServiceDomainsCollectionRequest Request( IEnumerable<Option> options ); }
	public interface IGraphServiceUsersCollectionRequestBuilder { IGraphServiceUsersCollectionRequest Request( IEnumerable<Option> options ); }
	public interface IGraphServiceGroupsCollectionRequestBuilder
	{
		IGraphServiceGroupsCollectionRequest Request( IEnumerable<Option> options );
		IGroupRequestBuilder this[ string id ] { get; }
	}
	public interface IGroupRequestBuilder { IGroupMembersCollectionWithReferencesRequestBuilder Members { get; } }
	public interface IGroupMembersCollectionWithReferencesRequestBuilder { IGroupMembersCollectionWithReferencesRequest Request( IEnumerable<Option> options ); }

	public interface IGraphServiceDomainsCollectionRequest { Task<IGraphServiceDomainsCollectionPage> GetAsync( CancellationToken cancellationToken ); }
	public interface IGraphServiceUsersCollectionRequest { Task<IGraphServiceUsersCollectionPage> GetAsync( CancellationToken cancellationToken ); }
	public interface IGraphServiceGroupsCollectionRequest { Task<IGraphServiceGroupsCollectionPage> GetAsync( CancellationToken cancellationToken ); }
	public interface IGroupMembersCollectionWithReferencesRequest { Task<IGroupMembersCollectionWithReferencesPage> GetAsync( CancellationToken cancellationToken ); }

	public interface ICollectionPage<T> : IList<T> { }
	public interface IGraphServiceDomainsCollectionPage : ICollectionPage<Domain> { IGraphServiceDomainsCollectionRequest NextPageRequest { get; } }
	public interface IGraphServiceUsersCollectionPage : ICollectionPage<User> { IGraphServiceUsersCollectionRequest NextPageRequest { get; } }
	public interface IGraphServiceGroupsCollectionPage : ICollectionPage<Group> { IGraphServiceGroupsCollectionRequest NextPageRequest { get; } }
	public interface IGroupMembersCollectionWithReferencesPage : ICollectionPage<DirectoryObject> { IGroupMembersCollectionWithReferencesRequest NextPageRequest { get; } }
}
