// Stands in for the Azure AD Graph client library (Microsoft.Azure.ActiveDirectory.GraphClient):
// the directory client, its queryable sets and paged collections, and the user, group and tenant
// entities that the directory synchronization reads. Answers from the in-memory tenant registered
// under the client's service root; each query asks the client's token getter for a token the
// tenant issued.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using InMemoryDirectory;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;

namespace Microsoft.Azure.ActiveDirectory.GraphClient.Extensions
{
	public interface IPagedCollection<T>
	{
		IReadOnlyList<T> CurrentPage { get; }
		bool MorePagesAvailable { get; }
		Task<IPagedCollection<T>> GetNextPageAsync();
	}

	public interface IReadOnlyQueryableSet<T>
	{
		IReadOnlyQueryableSet<T> Where( Expression<Func<T, bool>> predicate );
		IReadOnlyQueryableSet<T> OrderBy<TKey>( Expression<Func<T, TKey>> keySelector );
		Task<IPagedCollection<T>> ExecuteAsync();
	}

	public class DataServiceClientException : Exception
	{
		public DataServiceClientException( string message, int statusCode ) : base( message ) { StatusCode = statusCode; }
		public int StatusCode { get; }
	}
}

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
	public interface IDirectoryObject
	{
		string ObjectId { get; }
	}

	public interface IUser : IDirectoryObject
	{
		string UserPrincipalName { get; }
		string DisplayName { get; }
		string Mail { get; }
		IList<string> OtherMails { get; }
	}

	public interface IGroupFetcher
	{
		IReadOnlyQueryableSet<IDirectoryObject> Members { get; }
	}

	public interface IGroup : IDirectoryObject
	{
		string DisplayName { get; }
	}

	public interface ITenantDetail
	{
		IList<VerifiedDomain> VerifiedDomains { get; }
	}

	public class VerifiedDomain
	{
		public string Name { get; set; }
	}

	public class User : IUser
	{
		public string ObjectId { get; set; }
		public string UserPrincipalName { get; set; }
		public string DisplayName { get; set; }
		public string Mail { get; set; }
		public IList<string> OtherMails { get; set; } = new List<string>();
	}

	public class Group : IGroup, IGroupFetcher
	{
		internal ActiveDirectoryClient Client { get; set; }
		public string ObjectId { get; set; }
		public string DisplayName { get; set; }

		public IReadOnlyQueryableSet<IDirectoryObject> Members => new QueryableSet<IDirectoryObject>( Client, Members_ );

		private IEnumerable<IDirectoryObject> Members_( Tenant tenant )
		{
			var group = tenant.FindGroup( ObjectId );
			if( group == null )
				throw new DataServiceClientException( "Resource '" + ObjectId + "' does not exist.", 404 );
			foreach( var member in group.Members )
			{
				var user = tenant.FindUser( member );
				if( user != null )
					yield return ActiveDirectoryClient.ToUser( user );
				var subgroup = tenant.FindGroup( member );
				if( subgroup != null )
					yield return Client.ToGroup( subgroup );
			}
		}
	}

	public class TenantDetail : ITenantDetail
	{
		public IList<VerifiedDomain> VerifiedDomains { get; set; } = new List<VerifiedDomain>();
	}

	public class ActiveDirectoryClient
	{
		private readonly Uri serviceRoot;
		private readonly Func<Task<string>> accessTokenGetter;

		public ActiveDirectoryClient( Uri serviceRoot, Func<Task<string>> accessTokenGetter, object extensionProperties )
		{
			this.serviceRoot = serviceRoot;
			this.accessTokenGetter = accessTokenGetter;
		}

		public IReadOnlyQueryableSet<IUser> Users => new QueryableSet<IUser>( this, t => t.Users.Select( ToUser ) );
		public IReadOnlyQueryableSet<IGroup> Groups => new QueryableSet<IGroup>( this, t => t.Groups.Select( ToGroup ) );
		public IReadOnlyQueryableSet<ITenantDetail> TenantDetails => new QueryableSet<ITenantDetail>( this, t => new[] {
			new TenantDetail { VerifiedDomains = t.Domains.Where( d => d.IsVerified ).Select( d => new VerifiedDomain { Name = d.Name } ).ToList() } } );

		internal static User ToUser( TenantUser u ) => new User { ObjectId = u.Id, UserPrincipalName = u.UserPrincipalName, DisplayName = u.DisplayName, Mail = u.Mail, OtherMails = u.OtherMails.ToList() };
		internal Group ToGroup( TenantGroup g ) => new Group { Client = this, ObjectId = g.Id, DisplayName = g.DisplayName };

		/// <summary>Authenticates a query the way the service does and gives the tenant that answers it.</summary>
		internal async Task<Tenant> SendAsync()
		{
			var token = await accessTokenGetter().ConfigureAwait( false );
			var tenant = Tenant.Find( serviceRoot.ToString() );
			if( tenant == null )
				throw new System.Net.Http.HttpRequestException( "No such host is known: " + serviceRoot );
			if( !tenant.IsIssued( token ) )
				throw new DataServiceClientException( "Authentication_MissingOrMalformed: Access Token missing or malformed.", 401 );
			return tenant;
		}
	}

	internal class QueryableSet<T> : IReadOnlyQueryableSet<T>
	{
		private const int PageSize = 100;
		private readonly ActiveDirectoryClient client;
		private readonly Func<Tenant, IEnumerable<T>> source;

		public QueryableSet( ActiveDirectoryClient client, Func<Tenant, IEnumerable<T>> source )
		{
			this.client = client;
			this.source = source;
		}

		/// <summary>
		/// The predicate is compiled and run in memory, so this stub accepts any expression. The
		/// Graph client library turns it into an OData $filter, and the service rejects filters it
		/// does not support.
		/// </summary>
		public IReadOnlyQueryableSet<T> Where( Expression<Func<T, bool>> predicate ) =>
			new QueryableSet<T>( client, t => source( t ).Where( predicate.Compile() ) );

		public IReadOnlyQueryableSet<T> OrderBy<TKey>( Expression<Func<T, TKey>> keySelector ) =>
			new QueryableSet<T>( client, t => source( t ).OrderBy( keySelector.Compile() ) );

		public async Task<IPagedCollection<T>> ExecuteAsync()
		{
			var tenant = await client.SendAsync().ConfigureAwait( false );
			// The whole result is read once here, and later pages are cut from this list. Each
			// page still asks for a token, but unlike the service, no page reflects changes made
			// after the first query.
			return new PagedCollection( client, source( tenant ).ToList(), 0 );
		}

		private class PagedCollection : IPagedCollection<T>
		{
			private readonly ActiveDirectoryClient client;
			private readonly List<T> all;
			private readonly int skip;

			public PagedCollection( ActiveDirectoryClient client, List<T> all, int skip )
			{
				this.client = client;
				this.all = all;
				this.skip = skip;
			}

			public IReadOnlyList<T> CurrentPage => all.Skip( skip ).Take( PageSize ).ToList();
			public bool MorePagesAvailable => skip + PageSize < all.Count;

			public async Task<IPagedCollection<T>> GetNextPageAsync()
			{
				await client.SendAsync().ConfigureAwait( false );
				return new PagedCollection( client, all, skip + PageSize );
			}
		}
	}
}
