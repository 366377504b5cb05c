// Stands in for the Okta management SDK (Okta.Sdk, 5.x style): the client and its configuration,
// the groups and users clients with their search filters and paging, and the group and user
// resources that the Okta synchronization reads. Answers from the in-memory organisation
// registered under the configured Okta domain; requests by another client id are refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using InMemoryOkta;
using Newtonsoft.Json.Linq;
using Okta.Sdk.Configuration;

namespace Okta.Sdk.Configuration
{
	public enum AuthorizationMode
	{
		SSWS,
		Bearer,
		PrivateKey
	}

	public class JsonWebKeyConfiguration
	{
		/// <summary>Reads a JSON web key; its "kty" member is required.</summary>
		public JsonWebKeyConfiguration( string jsonWebKey )
		{
			var key = JObject.Parse( jsonWebKey );
			Kty = (string)key[ "kty" ] ?? throw new ArgumentException( "The private key has no 'kty' member.", nameof( jsonWebKey ) );
		}

		public string Kty { get; }
	}

	public class OktaClientConfiguration
	{
		public string OktaDomain { get; set; }
		public AuthorizationMode? AuthorizationMode { get; set; }
		public string ClientId { get; set; }
		public ICollection<string> Scopes { get; set; }
		public JsonWebKeyConfiguration PrivateKey { get; set; }
	}
}

namespace Okta.Sdk
{
	public class OktaApiException : Exception
	{
		public OktaApiException( int statusCode, string errorCode, string message ) : base( message ) { StatusCode = statusCode; ErrorCode = errorCode; }
		public int StatusCode { get; }
		public string ErrorCode { get; }
	}

	public enum GroupType
	{
		OktaGroup,
		AppGroup,
		BuiltIn
	}

	public interface IGroupProfile
	{
		string Name { get; }
		IDictionary<string, object> GetData();
		T GetProperty<T>( string name );
	}

	public interface IGroup
	{
		string Id { get; }
		GroupType Type { get; }
		IGroupProfile Profile { get; }
		ICollectionClient<IUser> Users { get; }
	}

	public interface IUserProfile
	{
		string Login { get; }
		string Email { get; }
		string FirstName { get; }
		string LastName { get; }
	}

	public interface IUser
	{
		string Id { get; }
		IUserProfile Profile { get; }
	}

	public class CollectionPage<T>
	{
		public IEnumerable<T> Items { get; set; }
	}

	public interface IPagedCollectionEnumerator<T>
	{
		CollectionPage<T> CurrentPage { get; }
		Task<bool> MoveNextAsync();
	}

	public interface ICollectionClient<T> : IAsyncEnumerable<T>
	{
		IPagedCollectionEnumerator<T> GetPagedEnumerator();
	}

	public interface IGroupsClient
	{
		ICollectionClient<IGroup> ListGroups( string q = null, string filter = null, string after = null, int? limit = null, string expand = null );
	}

	public interface IUsersClient
	{
		ICollectionClient<IUser> ListUsers( string q = null, string after = null, int? limit = null, string filter = null, string search = null, string sortBy = null, string sortOrder = null );
	}

	public class OktaClient : IGroupsClient, IUsersClient
	{
		private readonly OktaClientConfiguration configuration;

		/// <summary>Checks the configuration as the SDK does: an https Okta domain, and for private-key sign-in a client id, scopes and a key.</summary>
		public OktaClient( OktaClientConfiguration configuration )
		{
			if( string.IsNullOrEmpty( configuration.OktaDomain ) )
				throw new ArgumentNullException( nameof( configuration.OktaDomain ), "Your Okta URL is missing." );
			if( !configuration.OktaDomain.StartsWith( "https://", StringComparison.OrdinalIgnoreCase ) )
				throw new ArgumentException( "Your Okta URL must start with https.", nameof( configuration.OktaDomain ) );
			if( configuration.AuthorizationMode == AuthorizationMode.PrivateKey )
			{
				if( string.IsNullOrEmpty( configuration.ClientId ) )
					throw new ArgumentNullException( nameof( configuration.ClientId ), "Your client ID is missing." );
				if( configuration.Scopes == null || configuration.Scopes.Count == 0 )
					throw new ArgumentNullException( nameof( configuration.Scopes ), "Scopes cannot be null or empty." );
				if( configuration.PrivateKey == null )
					throw new ArgumentNullException( nameof( configuration.PrivateKey ), "Your private key is missing." );
			}
			this.configuration = configuration;
		}

		public IGroupsClient Groups => this;
		public IUsersClient Users => this;

		/// <summary>Finds the organisation and checks that the client may read it.</summary>
		internal Organization Connect()
		{
			var organization = Organization.Find( configuration.OktaDomain );
			if( organization == null )
				throw new System.Net.WebException( "The remote name could not be resolved: " + configuration.OktaDomain );
			if( organization.ClientId != configuration.ClientId )
				throw new OktaApiException( 401, "invalid_client", "The client_id is not valid for this organization." );
			if( !configuration.Scopes.Contains( "okta.users.read" ) || !configuration.Scopes.Contains( "okta.groups.read" ) )
				throw new OktaApiException( 403, "E0000006", "You do not have permission to perform the requested action." );
			return organization;
		}

		/// <summary>
		/// The after cursor and the expand argument are ignored, so the listing always starts at
		/// the first group, unlike the Okta API, which resumes after the object the cursor names.
		/// </summary>
		public ICollectionClient<IGroup> ListGroups( string q = null, string filter = null, string after = null, int? limit = null, string expand = null ) =>
			new CollectionClient<IGroup>( limit ?? 10000, () =>
			{
				var organization = Connect();
				var match = Filter.Parse( filter );
				return organization.Groups
					.Where( g => q == null || g.Name.StartsWith( q, StringComparison.OrdinalIgnoreCase ) )
					.Where( g => match( name => name == "type" ? g.Type : name.StartsWith( "profile." ) ? GroupAttribute( g, name.Substring( 8 ) ) : null ) )
					.Select( g => (IGroup)new Group( this, g ) ).ToList();
			} );

		/// <summary>
		/// The search, sortBy and sortOrder arguments are ignored here, unlike the Okta API, which
		/// filters and orders users by them.
		/// </summary>
		public ICollectionClient<IUser> ListUsers( string q = null, string after = null, int? limit = null, string filter = null, string search = null, string sortBy = null, string sortOrder = null ) =>
			new CollectionClient<IUser>( limit ?? 200, () =>
			{
				var organization = Connect();
				var match = Filter.Parse( filter );
				return organization.Users
					.Where( u => q == null || u.Login.StartsWith( q, StringComparison.OrdinalIgnoreCase ) || ( u.Email ?? "" ).StartsWith( q, StringComparison.OrdinalIgnoreCase ) )
					.Where( u => match( name => UserAttribute( u, name ) ) )
					.Select( u => (IUser)new User( u ) ).ToList();
			} );

		private static string GroupAttribute( OrgGroup group, string name ) =>
			name == "name" ? group.Name : group.Attributes.TryGetValue( name, out var value ) ? value?.ToString() : null;

		private static string UserAttribute( OrgUser user, string name )
		{
			switch( name )
			{
				case "id": return user.Id;
				case "profile.login": return user.Login;
				case "profile.email": return user.Email;
				case "profile.firstName": return user.FirstName;
				case "profile.lastName": return user.LastName;
				default: return null;
			}
		}

		private class Group : IGroup, IGroupProfile
		{
			private readonly OktaClient client;
			private readonly OrgGroup group;

			public Group( OktaClient client, OrgGroup group ) { this.client = client; this.group = group; }

			public string Id => group.Id;
			public GroupType Type => group.Type == "APP_GROUP" ? GroupType.AppGroup : group.Type == "BUILT_IN" ? GroupType.BuiltIn : GroupType.OktaGroup;
			public IGroupProfile Profile => this;
			public string Name => group.Name;

			public IDictionary<string, object> GetData()
			{
				var data = new Dictionary<string, object>( group.Attributes ) { [ "name" ] = group.Name };
				return data;
			}

			public T GetProperty<T>( string name ) => GetData().TryGetValue( name, out var value ) ? (T)value : default( T );

			public ICollectionClient<IUser> Users => new CollectionClient<IUser>( 200, () =>
			{
				var organization = client.Connect();
				return group.Members.Select( id => organization.Users.FirstOrDefault( u => u.Id == id ) ).Where( u => u != null ).Select( u => (IUser)new User( u ) ).ToList();
			} );
		}

		private class User : IUser, IUserProfile
		{
			private readonly OrgUser user;

			public User( OrgUser user ) { this.user = user; }

			public string Id => user.Id;
			public IUserProfile Profile => this;
			public string Login => user.Login;
			public string Email => user.Email;
			public string FirstName => user.FirstName;
			public string LastName => user.LastName;
		}
	}

	/// <summary>Reads the filter expressions of the Okta API in the form the synchronization uses: 'attribute eq "value"' joined by 'or'.</summary>
	internal static class Filter
	{
		/// <summary>
		/// Only 'eq' terms joined by 'or' are read, and anything else fails with 400, unlike the
		/// Okta API, which also takes other operators and 'and'.
		/// </summary>
		public static Func<Func<string, string>, bool> Parse( string filter )
		{
			if( string.IsNullOrWhiteSpace( filter ) )
				return _ => true;
			var terms = Regex.Split( filter.Trim(), @"\s+or\s+", RegexOptions.IgnoreCase ).Select( term =>
			{
				var m = Regex.Match( term, "^\\s*([\\w.]+)\\s+eq\\s+\"([^\"]*)\"\\s*$" );
				if( !m.Success )
					throw new OktaApiException( 400, "E0000031", "Invalid search criteria: " + filter );
				return (attribute: m.Groups[ 1 ].Value, value: m.Groups[ 2 ].Value);
			} ).ToList();
			return attribute => terms.Any( t => string.Equals( attribute( t.attribute ), t.value, StringComparison.OrdinalIgnoreCase ) );
		}
	}

	/// <summary>A lazily fetched collection: the request runs when it is enumerated, one page of 'limit' items at a time.</summary>
	internal class CollectionClient<T> : ICollectionClient<T>
	{
		private readonly int limit;
		private readonly Func<List<T>> fetch;

		public CollectionClient( int limit, Func<List<T>> fetch )
		{
			this.limit = limit > 0 ? limit : 200;
			this.fetch = fetch;
		}

		public IPagedCollectionEnumerator<T> GetPagedEnumerator() => new PagedEnumerator( this );

		public async IAsyncEnumerator<T> GetAsyncEnumerator( CancellationToken cancellationToken = default )
		{
			var pages = GetPagedEnumerator();
			while( await pages.MoveNextAsync().ConfigureAwait( false ) )
				foreach( var item in pages.CurrentPage.Items )
				{
					cancellationToken.ThrowIfCancellationRequested();
					yield return item;
				}
		}

		private class PagedEnumerator : IPagedCollectionEnumerator<T>
		{
			private readonly CollectionClient<T> owner;
			private List<T> all;
			private int next;

			public PagedEnumerator( CollectionClient<T> owner ) { this.owner = owner; }

			public CollectionPage<T> CurrentPage { get; private set; }

			public async Task<bool> MoveNextAsync()
			{
				await Task.Yield();
				// The whole listing is fetched on the first page here, unlike the SDK, which
				// requests each page from the API as it is reached.
				if( all == null )
					all = owner.fetch();
				if( next >= all.Count && next > 0 || all.Count == 0 && CurrentPage != null )
					return false;
				CurrentPage = new CollectionPage<T> { Items = all.Skip( next ).Take( owner.limit ).ToList() };
				next += owner.limit;
				return true;
			}
		}
	}
}
