// Stand-in for the version 4 Microsoft Graph client library: the client, its request builders and
// requests as the mail-source plug-in calls them. Requests are sent as REST calls through the
// client's HTTP provider; its default handler is the in-memory Exchange Online of ExchangeOnline.cs,
// a provider made with another handler (for example one with a proxy) sends them to the network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
	public interface IAuthenticationProvider
	{
		Task AuthenticateRequestAsync( HttpRequestMessage request );
	}

	public class DelegateAuthenticationProvider : IAuthenticationProvider
	{
		private readonly Func<HttpRequestMessage, Task> authenticate;

		public DelegateAuthenticationProvider( Func<HttpRequestMessage, Task> authenticateRequestAsyncDelegate )
		{
			authenticate = authenticateRequestAsyncDelegate;
		}

		public Task AuthenticateRequestAsync( HttpRequestMessage request ) => authenticate( request );
	}

	public interface ISerializer
	{
	}

	public interface IHttpProvider
	{
		Task<HttpResponseMessage> SendAsync( HttpRequestMessage request );
	}

	/// <summary>Authenticates each request with the provider its builder attached, then sends it; an unsuccessful status throws ServiceException.</summary>
	public class HttpProvider : IHttpProvider
	{
		internal const string AuthenticationProperty = "Microsoft.Graph.AuthenticationProvider";

		private readonly HttpClient client;

		public HttpProvider( HttpMessageHandler httpMessageHandler, bool disposeHandler, ISerializer serializer )
		{
			client = new HttpClient( httpMessageHandler ?? new GraphMailStandIn.ExchangeOnlineHandler(), disposeHandler );
		}

		public async Task<HttpResponseMessage> SendAsync( HttpRequestMessage request )
		{
			if( request.Properties.TryGetValue( AuthenticationProperty, out var provider ) && provider is IAuthenticationProvider authentication )
				await authentication.AuthenticateRequestAsync( request ).ConfigureAwait( false );
			var response = await client.SendAsync( request ).ConfigureAwait( false );
			if( !response.IsSuccessStatusCode )
			{
				var text = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait( false );
				throw new ServiceException( response.StatusCode, $"{request.Method} {request.RequestUri}: {(int)response.StatusCode} {text}" );
			}
			return response;
		}
	}

	public class HeaderOption
	{
		public HeaderOption( string name, string value )
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public string Value { get; }
	}

	public partial class ServiceException : Exception
	{
		public ServiceException( HttpStatusCode statusCode, string message ) : base( message )
		{
			StatusCode = statusCode;
		}

		public HttpStatusCode StatusCode { get; }
	}

	public partial class GraphServiceClient
	{
		public GraphServiceClient( string baseUrl, IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null )
		{
			BaseUrl = baseUrl.TrimEnd( '/' );
			AuthenticationProvider = authenticationProvider;
			HttpProvider = httpProvider ?? new HttpProvider( null, true, null );
		}

		public string BaseUrl { get; }
		public IAuthenticationProvider AuthenticationProvider { get; }
		public IHttpProvider HttpProvider { get; }

		public UsersCollectionRequestBuilder Users => new UsersCollectionRequestBuilder( BaseUrl + "/users", this );
	}

	public abstract class BaseRequestBuilder
	{
		protected BaseRequestBuilder( string url, GraphServiceClient client )
		{
			RequestUrl = url;
			Client = client;
		}

		public string RequestUrl { get; }
		protected GraphServiceClient Client { get; }

		protected string Url( string segment ) => RequestUrl + "/" + Uri.EscapeDataString( segment );
	}

	public class UsersCollectionRequestBuilder : BaseRequestBuilder
	{
		internal UsersCollectionRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public UserRequestBuilder this[ string id ] => new UserRequestBuilder( Url( id ), Client );
	}

	public class UserRequestBuilder : BaseRequestBuilder
	{
		internal UserRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public UserMessagesCollectionRequestBuilder Messages => new UserMessagesCollectionRequestBuilder( RequestUrl + "/messages", Client );

		public UserMailFoldersCollectionRequestBuilder MailFolders => new UserMailFoldersCollectionRequestBuilder( RequestUrl + "/mailFolders", Client );

		public UserSendMailRequestBuilder SendMail( Message message, bool? saveToSentItems = null )
		{
			return new UserSendMailRequestBuilder( RequestUrl + "/sendMail", Client, message, saveToSentItems );
		}
	}

	public class UserMessagesCollectionRequestBuilder : BaseRequestBuilder
	{
		internal UserMessagesCollectionRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public MessageRequestBuilder this[ string id ] => new MessageRequestBuilder( Url( id ), Client );
	}

	public class MessageRequestBuilder : BaseRequestBuilder
	{
		internal MessageRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public BaseRequest Request() => new BaseRequest( RequestUrl, Client );

		public MessageExtensionsCollectionRequestBuilder Extensions => new MessageExtensionsCollectionRequestBuilder( RequestUrl + "/extensions", Client );

		public MessageAttachmentsCollectionRequestBuilder Attachments => new MessageAttachmentsCollectionRequestBuilder( RequestUrl + "/attachments", Client );
	}

	public class MessageExtensionsCollectionRequestBuilder : BaseRequestBuilder
	{
		internal MessageExtensionsCollectionRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public ExtensionRequestBuilder this[ string id ] => new ExtensionRequestBuilder( Url( id ), Client );

		public MessageExtensionsCollectionRequest Request() => new MessageExtensionsCollectionRequest( RequestUrl, Client );
	}

	public class ExtensionRequestBuilder : BaseRequestBuilder
	{
		internal ExtensionRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public ExtensionRequest Request() => new ExtensionRequest( RequestUrl, Client );
	}

	public class MessageAttachmentsCollectionRequestBuilder : BaseRequestBuilder
	{
		internal MessageAttachmentsCollectionRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public AttachmentRequestBuilder this[ string id ] => new AttachmentRequestBuilder( Url( id ), Client );

		public BaseRequest Request() => new BaseRequest( RequestUrl, Client );
	}

	public class AttachmentRequestBuilder : BaseRequestBuilder
	{
		internal AttachmentRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public BaseRequest Request() => new BaseRequest( RequestUrl, Client );
	}

	public class UserMailFoldersCollectionRequestBuilder : BaseRequestBuilder
	{
		internal UserMailFoldersCollectionRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public MailFolderRequestBuilder this[ string id ] => new MailFolderRequestBuilder( Url( id ), Client );

		public MailFolderRequestBuilder Inbox => new MailFolderRequestBuilder( RequestUrl + "/inbox", Client );

		public MailFolderRequestBuilder SentItems => new MailFolderRequestBuilder( RequestUrl + "/sentitems", Client );

		public CollectionPageRequest<MailFolder> Request() => new CollectionPageRequest<MailFolder>( RequestUrl, Client );
	}

	public class MailFolderRequestBuilder : BaseRequestBuilder
	{
		internal MailFolderRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public MailFolderRequest Request() => new MailFolderRequest( RequestUrl, Client );

		public MailFolderChildFoldersCollectionRequestBuilder ChildFolders => new MailFolderChildFoldersCollectionRequestBuilder( RequestUrl + "/childFolders", Client );

		public MailFolderMessagesCollectionRequestBuilder Messages => new MailFolderMessagesCollectionRequestBuilder( RequestUrl + "/messages", Client );
	}

	public class MailFolderChildFoldersCollectionRequestBuilder : BaseRequestBuilder
	{
		internal MailFolderChildFoldersCollectionRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public CollectionPageRequest<MailFolder> Request() => new CollectionPageRequest<MailFolder>( RequestUrl, Client );
	}

	public class MailFolderMessagesCollectionRequestBuilder : BaseRequestBuilder
	{
		internal MailFolderMessagesCollectionRequestBuilder( string url, GraphServiceClient client ) : base( url, client ) { }

		public CollectionPageRequest<Message> Request() => new CollectionPageRequest<Message>( RequestUrl, Client );
	}

	public class UserSendMailRequestBuilder : BaseRequestBuilder
	{
		private readonly Message message;
		private readonly bool? saveToSentItems;

		internal UserSendMailRequestBuilder( string url, GraphServiceClient client, Message message, bool? saveToSentItems ) : base( url, client )
		{
			this.message = message;
			this.saveToSentItems = saveToSentItems;
		}

		public UserSendMailRequest Request() => new UserSendMailRequest( RequestUrl, Client, message, saveToSentItems );
	}

	/// <summary>A REST request: URL, query options and headers; it throws ServiceException on an unsuccessful status.</summary>
	public class BaseRequest
	{
		internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
		{
			DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
		};

		private readonly GraphServiceClient client;
		protected readonly List<string> QueryOptions = new List<string>();

		public BaseRequest( string url, GraphServiceClient client )
		{
			RequestUrl = url;
			this.client = client;
		}

		public string RequestUrl { get; }

		public IList<HeaderOption> Headers { get; } = new List<HeaderOption>();

		public HttpRequestMessage GetHttpRequestMessage() => Create( HttpMethod.Get, null );

		private HttpRequestMessage Create( HttpMethod method, object body )
		{
			var url = RequestUrl + ( QueryOptions.Count == 0 ? "" : "?" + string.Join( "&", QueryOptions ) );
			var request = new HttpRequestMessage( method, url );
			foreach( var h in Headers )
				request.Headers.TryAddWithoutValidation( h.Name, h.Value );
			request.Properties[ HttpProvider.AuthenticationProperty ] = client.AuthenticationProvider;
			if( body != null )
				request.Content = new StringContent( JsonSerializer.Serialize( body, body.GetType(), Json ), Encoding.UTF8, "application/json" );
			return request;
		}

		protected async Task<string> SendAsync( HttpMethod method, object body )
		{
			using( var response = await client.HttpProvider.SendAsync( Create( method, body ) ).ConfigureAwait( false ) )
			{
				var text = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait( false );
				if( !response.IsSuccessStatusCode )
					throw new ServiceException( response.StatusCode, $"{method} {RequestUrl}: {(int)response.StatusCode} {text}" );
				return text;
			}
		}

		protected async Task<T> SendAsync<T>( HttpMethod method, object body )
		{
			return JsonSerializer.Deserialize<T>( await SendAsync( method, body ).ConfigureAwait( false ), Json );
		}

		public Task DeleteAsync() => SendAsync( HttpMethod.Delete, null );

		protected GraphServiceClient Client => client;
	}

	public class ExtensionRequest : BaseRequest
	{
		public ExtensionRequest( string url, GraphServiceClient client ) : base( url, client ) { }

		public Task<Extension> GetAsync() => SendAsync<Extension>( HttpMethod.Get, null );

		public Task UpdateAsync( Extension extension ) => SendAsync( new HttpMethod( "PATCH" ), extension );
	}

	public class MessageExtensionsCollectionRequest : BaseRequest
	{
		public MessageExtensionsCollectionRequest( string url, GraphServiceClient client ) : base( url, client ) { }

		public Task<Extension> AddAsync( Extension extension ) => SendAsync<Extension>( HttpMethod.Post, extension );
	}

	public class MailFolderRequest : BaseRequest
	{
		public MailFolderRequest( string url, GraphServiceClient client ) : base( url, client ) { }

		public Task<MailFolder> GetAsync() => SendAsync<MailFolder>( HttpMethod.Get, null );
	}

	public class UserSendMailRequest : BaseRequest
	{
		private readonly Message message;
		private readonly bool? saveToSentItems;

		public UserSendMailRequest( string url, GraphServiceClient client, Message message, bool? saveToSentItems ) : base( url, client )
		{
			this.message = message;
			this.saveToSentItems = saveToSentItems;
		}

		public Task PostAsync() => SendAsync( HttpMethod.Post, new Dictionary<string, object> { { "message", message }, { "saveToSentItems", saveToSentItems } } );
	}

	/// <summary>A request for one page of a collection; the page names the request for the next one.</summary>
	public class CollectionPageRequest<T> : BaseRequest
	{
		public CollectionPageRequest( string url, GraphServiceClient client ) : base( url, client ) { }

		private CollectionPageRequest( string nextLink, GraphServiceClient client, bool next ) : base( nextLink.Split( '?' )[ 0 ], client )
		{
			if( nextLink.Contains( "?" ) )
				QueryOptions.AddRange( nextLink.Substring( nextLink.IndexOf( '?' ) + 1 ).Split( '&' ) );
		}

		/// <summary>Asks for the named properties only, e.g. m => new { m.Id } gives $select=id.</summary>
		public CollectionPageRequest<T> Select( Expression<Func<T, object>> selectExpression )
		{
			var names = selectExpression.Body is NewExpression n ? n.Arguments.OfType<MemberExpression>().Select( m => m.Member.Name )
				: selectExpression.Body is MemberExpression m1 ? new[] { m1.Member.Name } : new string[ 0 ];
			QueryOptions.Add( "$select=" + string.Join( ",", names.Select( x => char.ToLowerInvariant( x[ 0 ] ) + x.Substring( 1 ) ) ) );
			return this;
		}

		public CollectionPageRequest<T> OrderBy( string value )
		{
			QueryOptions.Add( "$orderby=" + Uri.EscapeDataString( value ) );
			return this;
		}

		public async Task<CollectionPage<T>> GetAsync()
		{
			using( var document = JsonDocument.Parse( await SendAsync( HttpMethod.Get, null ).ConfigureAwait( false ) ) )
			{
				var page = new CollectionPage<T>();
				foreach( var item in document.RootElement.GetProperty( "value" ).EnumerateArray() )
					page.Add( JsonSerializer.Deserialize<T>( item.GetRawText(), Json ) );
				if( document.RootElement.TryGetProperty( "@odata.nextLink", out var next ) )
					page.NextPageRequest = new CollectionPageRequest<T>( next.GetString(), Client, true );
				return page;
			}
		}
	}

	public class CollectionPage<T> : List<T>
	{
		public IList<T> CurrentPage => this;

		public CollectionPageRequest<T> NextPageRequest { get; internal set; }
	}
}
