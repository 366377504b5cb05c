// Stand-in for the version 4 Microsoft Graph client library: the directory part the SharePoint
// connector calls (directory objects, group members and owners, directory role members, the HTTP
// client factory with its authentication handler, service errors), and behind it an in-memory
// Azure AD directory (AzureADDirectory) that answers the REST calls, groups found by mail too.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
	public class DirectoryObject : Entity
	{
		[JsonPropertyName( "displayName" )]
		public string DisplayName { get; set; }
	}

	public class User : DirectoryObject
	{
		[JsonPropertyName( "mail" )]
		public string Mail { get; set; }

		[JsonPropertyName( "userPrincipalName" )]
		public string UserPrincipalName { get; set; }
	}

	public class Group : DirectoryObject
	{
		[JsonPropertyName( "mail" )]
		public string Mail { get; set; }

		[JsonPropertyName( "groupTypes" )]
		public List<string> GroupTypes { get; set; } = new List<string>();
	}

	public class DirectoryRole : DirectoryObject
	{
	}

	public class Error
	{
		public string Code { get; set; }
		public string Message { get; set; }
		public object Details { get; set; }
	}

	public partial class ServiceException
	{
		public ServiceException( Error error, HttpStatusCode statusCode ) : base( error.Message )
		{
			Error = error;
			StatusCode = statusCode;
		}

		public Error Error { get; private set; } = new Error();
	}

	/// <summary>Sends each request through the handlers in order, the last one handing it to the final handler.</summary>
	public static class GraphClientFactory
	{
		/// <summary>
		/// nationalCloud and proxy are ignored. The base address is always the global host, and
		/// with no final handler the in-memory directory answers. The library would build a network
		/// handler that uses the proxy.
		/// </summary>
		public static HttpClient Create( IEnumerable<DelegatingHandler> handlers, string version = "v1.0", string nationalCloud = "Global", IWebProxy proxy = null, HttpMessageHandler finalHandler = null )
		{
			HttpMessageHandler pipeline = finalHandler ?? new AzureADDirectoryHandler();
			foreach( var handler in handlers.Reverse() )
			{
				handler.InnerHandler = pipeline;
				pipeline = handler;
			}
			return new HttpClient( pipeline ) { BaseAddress = new Uri( "https://graph.microsoft.com/" + version + "/" ) };
		}
	}

	/// <summary>Lets the authentication provider sign each request before it goes on.</summary>
	public class AuthenticationHandler : DelegatingHandler
	{
		public AuthenticationHandler( IAuthenticationProvider authenticationProvider )
		{
			AuthenticationProvider = authenticationProvider;
		}

		public IAuthenticationProvider AuthenticationProvider { get; }

		protected override async Task<HttpResponseMessage> SendAsync( HttpRequestMessage request, CancellationToken cancellationToken )
		{
			await AuthenticationProvider.AuthenticateRequestAsync( request ).ConfigureAwait( false );
			return await base.SendAsync( request, cancellationToken ).ConfigureAwait( false );
		}
	}

	/// <summary>Sends requests through an HTTP client made by the factory.</summary>
	class HttpClientProvider : IHttpProvider
	{
		readonly HttpClient client;

		public HttpClientProvider( HttpClient client ) { this.client = client; }

		public Task<HttpResponseMessage> SendAsync( HttpRequestMessage request ) => client.SendAsync( request );
	}

	public partial class GraphServiceClient
	{
		public GraphServiceClient( HttpClient httpClient, string baseUrl )
		{
			BaseUrl = baseUrl.TrimEnd( '/' );
			HttpProvider = new HttpClientProvider( httpClient );
		}

		public DirectoryObjectsCollectionRequestBuilder DirectoryObjects => new DirectoryObjectsCollectionRequestBuilder( BaseUrl + "/directoryObjects", this );
		public DirectoryObjectsCollectionRequestBuilder Groups => new DirectoryObjectsCollectionRequestBuilder( BaseUrl + "/groups", this );
		public DirectoryObjectsCollectionRequestBuilder DirectoryRoles => new DirectoryObjectsCollectionRequestBuilder( BaseUrl + "/directoryRoles", this );
	}

	public class DirectoryObjectsCollectionRequestBuilder : BaseRequestBuilder
	{
		public DirectoryObjectsCollectionRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public DirectoryObjectRequestBuilder this[ string id ] => new DirectoryObjectRequestBuilder( Url( id ), Client );
	}

	public class DirectoryObjectRequestBuilder : BaseRequestBuilder
	{
		public DirectoryObjectRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public DirectoryObjectRequest Request() => new DirectoryObjectRequest( RequestUrl, Client );
		public DirectoryObjectsPageRequestBuilder Members => new DirectoryObjectsPageRequestBuilder( RequestUrl + "/members", Client );
		public DirectoryObjectsPageRequestBuilder Owners => new DirectoryObjectsPageRequestBuilder( RequestUrl + "/owners", Client );
	}

	public class DirectoryObjectsPageRequestBuilder : BaseRequestBuilder
	{
		public DirectoryObjectsPageRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public DirectoryObjectsPageRequest Request() => new DirectoryObjectsPageRequest( RequestUrl, Client );
	}

	/// <summary>Reads a directory object as the type its "@odata.type" names.</summary>
	public class DirectoryObjectRequest : BaseRequest
	{
		public DirectoryObjectRequest( string url, GraphServiceClient client ) : base( url, client ) { }

		public async Task<DirectoryObject> GetAsync() => Typed( await SendAsync( HttpMethod.Get, null ).ConfigureAwait( false ) );

		internal static DirectoryObject Typed( string json )
		{
			using( var document = JsonDocument.Parse( json ) )
			{
				var type = document.RootElement.TryGetProperty( "@odata.type", out var t ) ? t.GetString() : "";
				var target = type == "#microsoft.graph.user" ? typeof( User ) : type == "#microsoft.graph.group" ? typeof( Group )
					: type == "#microsoft.graph.directoryRole" ? typeof( DirectoryRole ) : typeof( DirectoryObject );
				return (DirectoryObject)JsonSerializer.Deserialize( json, target, Json );
			}
		}
	}

	public class DirectoryObjectsPageRequest : BaseRequest
	{
		public DirectoryObjectsPageRequest( string url, GraphServiceClient client ) : base( url, client ) { }

		public async Task<DirectoryObjectsPage> GetAsync()
		{
			using( var document = JsonDocument.Parse( await SendAsync( HttpMethod.Get, null ).ConfigureAwait( false ) ) )
			{
				var page = new DirectoryObjectsPage();
				foreach( var item in document.RootElement.GetProperty( "value" ).EnumerateArray() )
					page.Add( DirectoryObjectRequest.Typed( item.GetRawText() ) );
				if( document.RootElement.TryGetProperty( "@odata.nextLink", out var next ) )
					page.NextPageRequest = new DirectoryObjectsPageRequest( next.GetString(), Client );
				return page;
			}
		}
	}

	public class DirectoryObjectsPage : List<DirectoryObject>
	{
		public IList<DirectoryObject> CurrentPage => this;
		public DirectoryObjectsPageRequest NextPageRequest { get; internal set; }
	}

	/// <summary>An in-memory Azure AD directory: users, groups with members and owners, directory roles.</summary>
	public static class AzureADDirectory
	{
		internal static readonly Dictionary<string, DirectoryObject> Objects = new Dictionary<string, DirectoryObject>();
		internal static readonly Dictionary<string, List<string>> Members = new Dictionary<string, List<string>>();
		internal static readonly Dictionary<string, List<string>> Owners = new Dictionary<string, List<string>>();

		public static void Add( DirectoryObject directoryObject, IEnumerable<string> members = null, IEnumerable<string> owners = null )
		{
			lock( Objects )
			{
				Objects[ directoryObject.Id ] = directoryObject;
				Members[ directoryObject.Id ] = members?.ToList() ?? new List<string>();
				Owners[ directoryObject.Id ] = owners?.ToList() ?? new List<string>();
			}
		}
	}

	/// <summary>Answers the directory REST calls from the in-memory directory; a request without a bearer token is refused.</summary>
	public class AzureADDirectoryHandler : HttpMessageHandler
	{
		protected override Task<HttpResponseMessage> SendAsync( HttpRequestMessage request, CancellationToken cancellationToken )
		{
			// Any token under this scheme is let through without being checked, unlike the
			// service, which validates it.
			if( request.Headers.Authorization?.Scheme != "Bearer" )
				return Task.FromResult( Answer( HttpStatusCode.Unauthorized, new { error = new { code = "InvalidAuthenticationToken", message = "Access token is empty." } } ) );
			var parts = request.RequestUri.AbsolutePath.Split( new[] { '/' }, StringSplitOptions.RemoveEmptyEntries ).Skip( 1 ).Select( Uri.UnescapeDataString ).ToArray();
			lock( AzureADDirectory.Objects )
			{
				// groups?$filter=mail eq '...': the groups with that address.
				var filter = System.Text.RegularExpressions.Regex.Match( Uri.UnescapeDataString( request.RequestUri.Query ), @"\$filter=mail eq '((?:[^']|'')*)'(&|$)" );
				if( parts.Length == 1 && parts[ 0 ] == "groups" && filter.Success )
					return Task.FromResult( Answer( HttpStatusCode.OK, new Dictionary<string, object> { { "value", AzureADDirectory.Objects.Values.OfType<Group>()
						.Where( g => string.Equals( g.Mail, filter.Groups[ 1 ].Value.Replace( "''", "'" ), StringComparison.OrdinalIgnoreCase ) ).Select( Describe ).ToList() } } ) );
				if( parts.Length >= 2 && AzureADDirectory.Objects.TryGetValue( parts[ 1 ], out var found ) )
				{
					if( parts.Length == 2 )
						return Task.FromResult( Answer( HttpStatusCode.OK, Describe( found ) ) );
					// No "@odata.nextLink" is ever given, so paging always ends after one page
					// holding every id. The service pages long member lists.
					var ids = parts[ 2 ] == "members" ? AzureADDirectory.Members[ found.Id ] : parts[ 2 ] == "owners" ? AzureADDirectory.Owners[ found.Id ] : null;
					if( ids != null )
						return Task.FromResult( Answer( HttpStatusCode.OK, new Dictionary<string, object> { { "value", ids.Select( id => Describe( AzureADDirectory.Objects[ id ] ) ).ToList() } } ) );
				}
			}
			return Task.FromResult( Answer( HttpStatusCode.NotFound, new { error = new { code = "Request_ResourceNotFound", message = "Resource does not exist." } } ) );
		}

		static Dictionary<string, object> Describe( DirectoryObject o )
		{
			var described = new Dictionary<string, object>
			{
				{ "@odata.type", o is User ? "#microsoft.graph.user" : o is Group ? "#microsoft.graph.group" : "#microsoft.graph.directoryRole" },
				{ "id", o.Id }, { "displayName", o.DisplayName }, { "mail", ( o as User )?.Mail ?? ( o as Group )?.Mail }
			};
			// A group with an address is mail-enabled.
			if( o is Group group )
			{
				described[ "mailEnabled" ] = group.Mail != null;
				described[ "groupTypes" ] = group.GroupTypes;
			}
			return described;
		}

		static HttpResponseMessage Answer( HttpStatusCode status, object body ) =>
			new HttpResponseMessage( status ) { Content = new StringContent( JsonSerializer.Serialize( body ), Encoding.UTF8, "application/json" ) };
	}
}
