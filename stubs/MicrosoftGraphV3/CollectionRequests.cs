// Stands in for the version 3 Microsoft Graph client library: one generic collection request that
// plays every collection request the synchronization makes. It applies $filter (the forms
// "startswith(Property,'x')" and "Property eq 'x'"), $top and paging as the service does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using InMemoryDirectory;

namespace Microsoft.Graph
{
	internal class CollectionRequestBuilder<T> :
		IGraphServiceDomainsCollectionRequestBuilder, IGraphServiceUsersCollectionRequestBuilder,
		IGroupMembersCollectionWithReferencesRequestBuilder
		where T : Entity
	{
		private readonly GraphServiceClient client;
		private readonly string path;
		private readonly Func<Tenant, IEnumerable<T>> source;

		public CollectionRequestBuilder( GraphServiceClient client, string path, Func<Tenant, IEnumerable<T>> source )
		{
			this.client = client;
			this.path = path;
			this.source = source;
		}

		internal CollectionRequest<T> Make( IEnumerable<Option> options ) => new CollectionRequest<T>( client, path, source, options?.ToList() ?? new List<Option>(), 0 );

		IGraphServiceDomainsCollectionRequest IGraphServiceDomainsCollectionRequestBuilder.Request( IEnumerable<Option> options ) => Make( options );
		IGraphServiceUsersCollectionRequest IGraphServiceUsersCollectionRequestBuilder.Request( IEnumerable<Option> options ) => Make( options );
		IGroupMembersCollectionWithReferencesRequest IGroupMembersCollectionWithReferencesRequestBuilder.Request( IEnumerable<Option> options ) => Make( options );
	}

	internal class GroupsRequestBuilder : IGraphServiceGroupsCollectionRequestBuilder
	{
		private readonly GraphServiceClient client;

		public GroupsRequestBuilder( GraphServiceClient client ) { this.client = client; }

		public IGraphServiceGroupsCollectionRequest Request( IEnumerable<Option> options ) =>
			new CollectionRequestBuilder<Group>( client, "/groups", t => t.Groups.Select( GraphServiceClient.ToGroup ) ).Make( options );

		public IGroupRequestBuilder this[ string id ] => new GroupRequestBuilder( client, id );
	}

	internal class GroupRequestBuilder : IGroupRequestBuilder
	{
		private readonly GraphServiceClient client;
		private readonly string id;

		public GroupRequestBuilder( GraphServiceClient client, string id ) { this.client = client; this.id = id; }

		public IGroupMembersCollectionWithReferencesRequestBuilder Members => new CollectionRequestBuilder<DirectoryObject>( client, "/groups/" + id + "/members", Members_ );

		private IEnumerable<DirectoryObject> Members_( Tenant tenant )
		{
			var group = tenant.FindGroup( id );
			if( group == null )
				throw new ServiceException( "Request_ResourceNotFound", "Resource '" + id + "' does not exist." );
			foreach( var member in group.Members )
			{
				var user = tenant.FindUser( member );
				if( user != null )
					yield return GraphServiceClient.ToUser( user );
				var subgroup = tenant.FindGroup( member );
				if( subgroup != null )
					yield return GraphServiceClient.ToGroup( subgroup );
			}
		}
	}

	internal class CollectionRequest<T> :
		IGraphServiceDomainsCollectionRequest, IGraphServiceUsersCollectionRequest,
		IGraphServiceGroupsCollectionRequest, IGroupMembersCollectionWithReferencesRequest
		where T : Entity
	{
		private const int DefaultPageSize = 100;
		private readonly GraphServiceClient client;
		private readonly string path;
		private readonly Func<Tenant, IEnumerable<T>> source;
		private readonly List<Option> options;
		private readonly int skip;

		public CollectionRequest( GraphServiceClient client, string path, Func<Tenant, IEnumerable<T>> source, List<Option> options, int skip )
		{
			this.client = client;
			this.path = path;
			this.source = source;
			this.options = options;
			this.skip = skip;
		}

		private string OptionValue( string name ) => options.FirstOrDefault( o => o.Name == name )?.Value;

		private async Task<(List<T> items, CollectionRequest<T> next)> GetPageAsync( CancellationToken cancellationToken )
		{
			var tenant = await client.SendAsync( path, cancellationToken ).ConfigureAwait( false );
			var items = source( tenant ).ToList();
			var filter = OptionValue( "$filter" );
			if( filter != null )
				items = items.Where( Filter( Uri.UnescapeDataString( filter ) ) ).ToList();
			var top = int.TryParse( OptionValue( "$top" ), out var t ) && t > 0 ? t : DefaultPageSize;
			var next = skip + top < items.Count ? new CollectionRequest<T>( client, path, source, options, skip + top ) : null;
			return (items.Skip( skip ).Take( top ).ToList(), next);
		}

		/// <summary>Reads the two filter forms the service is asked for; property names are matched without regard to case.</summary>
		private static Func<T, bool> Filter( string filter )
		{
			var startsWith = Regex.Match( filter, @"^\s*startswith\(\s*(\w+)\s*,\s*'((?:[^']|'')*)'\s*\)\s*$", RegexOptions.IgnoreCase );
			if( startsWith.Success )
			{
				var property = startsWith.Groups[ 1 ].Value;
				var value = startsWith.Groups[ 2 ].Value.Replace( "''", "'" );
				return item => ( Property( item, property ) ?? "" ).StartsWith( value, StringComparison.OrdinalIgnoreCase );
			}
			var equals = Regex.Match( filter, @"^\s*(\w+)\s+eq\s+'((?:[^']|'')*)'\s*$", RegexOptions.IgnoreCase );
			if( equals.Success )
			{
				var property = equals.Groups[ 1 ].Value;
				var value = equals.Groups[ 2 ].Value.Replace( "''", "'" );
				return item => string.Equals( Property( item, property ), value, StringComparison.OrdinalIgnoreCase );
			}
			throw new ServiceException( "BadRequest", "Invalid filter clause: " + filter );
		}

		private static string Property( T item, string name )
		{
			var property = item.GetType().GetProperties().FirstOrDefault( p => string.Equals( p.Name, name, StringComparison.OrdinalIgnoreCase ) );
			if( property == null )
				throw new ServiceException( "BadRequest", "Could not find a property named '" + name + "'." );
			return property.GetValue( item ) as string;
		}

		private async Task<TPage> PageAsync<TPage, TItem>( CancellationToken cancellationToken, Action<TPage, CollectionRequest<T>> setNext )
			where TPage : List<TItem>, new()
		{
			var (items, next) = await GetPageAsync( cancellationToken ).ConfigureAwait( false );
			var page = new TPage();
			page.AddRange( items.Cast<TItem>() );
			setNext( page, next );
			return page;
		}

		async Task<IGraphServiceDomainsCollectionPage> IGraphServiceDomainsCollectionRequest.GetAsync( CancellationToken cancellationToken ) => await PageAsync<DomainsPage, Domain>( cancellationToken, ( p, n ) => p.NextPageRequest = n );
		async Task<IGraphServiceUsersCollectionPage> IGraphServiceUsersCollectionRequest.GetAsync( CancellationToken cancellationToken ) => await PageAsync<UsersPage, User>( cancellationToken, ( p, n ) => p.NextPageRequest = n );
		async Task<IGraphServiceGroupsCollectionPage> IGraphServiceGroupsCollectionRequest.GetAsync( CancellationToken cancellationToken ) => await PageAsync<GroupsPage, Group>( cancellationToken, ( p, n ) => p.NextPageRequest = n );
		async Task<IGroupMembersCollectionWithReferencesPage> IGroupMembersCollectionWithReferencesRequest.GetAsync( CancellationToken cancellationToken ) => await PageAsync<MembersPage, DirectoryObject>( cancellationToken, ( p, n ) => p.NextPageRequest = n );
	}

	internal class DomainsPage : List<Domain>, IGraphServiceDomainsCollectionPage { public IGraphServiceDomainsCollectionRequest NextPageRequest { get; set; } }
	internal class UsersPage : List<User>, IGraphServiceUsersCollectionPage { public IGraphServiceUsersCollectionRequest NextPageRequest { get; set; } }
	internal class GroupsPage : List<Group>, IGraphServiceGroupsCollectionPage { public IGraphServiceGroupsCollectionRequest NextPageRequest { get; set; } }
	internal class MembersPage : List<DirectoryObject>, IGroupMembersCollectionWithReferencesPage { public IGroupMembersCollectionWithReferencesRequest NextPageRequest { get; set; } }
}
