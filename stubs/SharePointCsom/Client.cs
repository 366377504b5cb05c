// Stands in for the SharePoint client object model (Microsoft.SharePoint.Client, CSOM): the client
// context with Load/ExecuteQuery, sites, webs, lists, folders, files with versions and check-outs,
// list items, users, groups, role assignments and definitions, the recycle bin and the change log.
// The objects are the in-memory tenant's own (Tenant.cs): a context opened on a site URL works on
// that site; changes are queued and carried out by ExecuteQuery, as on the server, which first signs
// the sender in with the context's credentials (a user of the site and the user's password); a site set to
// throttle has its web front (Tenant.cs) refuse its coming queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security;
using System.Threading.Tasks;

namespace Microsoft.SharePoint.Client
{
	public class ClientRuntimeContext : IDisposable
	{
		public ClientRuntimeContext( string url )
		{
			this.Url = url;
			this.PendingRequest = new ClientRequest( new WebRequestExecutor( (HttpWebRequest)WebRequest.Create( url ) ) );
		}

		/// <summary>The request that the next ExecuteQuery sends; sending it puts a new, empty one in its place.</summary>
		public ClientRequest PendingRequest { get; private set; }
		public bool HasPendingRequest => this.PendingRequest.Changes.Count > 0;

		public string Url { get; }
		public ICredentials Credentials { get; set; }
		public int RequestTimeout { get; set; } = 180000;
		public bool FormDigestHandlingEnabled { get; set; } = true;
		public ClientAuthenticationMode AuthenticationMode { get; set; }
		public object Tag { get; set; }
		public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

		public void Load<T>( T clientObject, params Expression<Func<T, object>>[] retrievals ) where T : ClientObject
		{
			if( clientObject != null )
				clientObject.Context = this;
		}

		public IEnumerable<T> LoadQuery<T>( IQueryable<T> clientObjects ) where T : ClientObject => clientObjects.ToList();

		public IEnumerable<T> LoadQuery<T>( ClientObjectCollection<T> clientObjects ) where T : ClientObject => clientObjects.ToList();

		/// <summary>Sends the queued changes: the pending request is taken off the context and sent.</summary>
		public virtual void ExecuteQuery()
		{
			var request = this.PendingRequest;
			this.PendingRequest = new ClientRequest( new WebRequestExecutor( (HttpWebRequest)WebRequest.Create( this.Url ) ) );
			this.RetryQuery( request );
		}

		/// <summary>
		/// Sends a request (again, after the site refused it as throttled): it is announced to listeners, its sender
		/// signed in, then its changes carried out in order.
		/// </summary>
		public void RetryQuery( ClientRequest request )
		{
			var executor = request.RequestExecutor;
			this.ExecutingWebRequest?.Invoke( this, new WebRequestEventArgs( executor ) );
			( this as ClientContext )?.SignIn();
			if( this is ClientContext context && context.Site.ThrottledQueries > 0 && System.Threading.Interlocked.Decrement( ref context.Site.ThrottledQueries ) >= 0 )
				WebRequest.Create( this.Url + "/_vti_bin/client.svc/ProcessQuery" ).GetResponse();
			executor.StatusCode = HttpStatusCode.OK;
			foreach( var change in request.Changes )
				change();
		}

		public Task ExecuteQueryAsync() => Task.Run( () => this.ExecuteQuery() );

		internal void Queue( Action change ) => this.PendingRequest.Changes.Add( change );

		public void Dispose() { }
	}

	public class ClientContext : ClientRuntimeContext
	{
		readonly Web web;
		readonly Site site;

		public ClientContext( string webFullUrl ) : base( webFullUrl )
		{
			this.site = Tenant.FindSite( webFullUrl ) ?? throw new WebException( "The remote name could not be resolved: " + webFullUrl );
			this.web = this.site.FindWeb( new Uri( webFullUrl ).AbsolutePath ) ?? this.site.RootWeb;
		}

		public ClientContext( Uri webFullUrl ) : this( webFullUrl.AbsoluteUri ) { }

		/// <summary>The context that this thread's calls go through: the one whose web or site it took last, or whose query it runs.</summary>
		[ThreadStatic] internal static ClientContext Current;

		/// <summary>Whom the server takes this context's calls to come from: the user its last query signed in.</summary>
		internal string Login { get; private set; }

		public Web Web { get { Current = this; return this.web; } }
		public Site Site { get { Current = this; return this.site; } }

		/// <summary>Signs the query's sender in: the credentials must name a user of the site with the right password, who then becomes the current user.</summary>
		internal void SignIn()
		{
			var credentials = this.Credentials as SharePointOnlineCredentials
				?? throw new WebException( "The remote server returned an error: (401) Unauthorized.", WebExceptionStatus.ProtocolError );
			var user = this.Site.Principals.OfType<User>().FirstOrDefault( u => u.LoginName.Split( '|' ).Last().Equals( credentials.UserName, StringComparison.OrdinalIgnoreCase ) );
			if( user?.Password == null || user.Password != credentials.GetCredential( null, null ).Password )
				throw new IdcrlException( "The sign-in name or password does not match one in the Microsoft account system." );
			this.Login = user.LoginName;
		}
	}

	public enum ClientAuthenticationMode { Default, FormsAuthentication, Anonymous }

	public class WebRequestEventArgs : EventArgs
	{
		public WebRequestEventArgs( WebRequestExecutor executor ) { this.WebRequestExecutor = executor; }
		public WebRequestExecutor WebRequestExecutor { get; }
	}

	public class ClientRequest
	{
		public ClientRequest( WebRequestExecutor executor ) { this.RequestExecutor = executor; }
		public WebRequestExecutor RequestExecutor { get; }
		internal readonly List<Action> Changes = new List<Action>();
	}

	/// <summary>The HTTP exchange of a query; the in-memory tenant answers it without a network round trip.</summary>
	public class WebRequestExecutor
	{
		public WebRequestExecutor( HttpWebRequest request ) { this.WebRequest = request; }
		public HttpWebRequest WebRequest { get; }
		public WebHeaderCollection RequestHeaders => this.WebRequest.Headers;
		public WebHeaderCollection ResponseHeaders { get; } = new WebHeaderCollection();
		public HttpStatusCode StatusCode { get; internal set; }
	}

	public class SharePointOnlineCredentials : ICredentials
	{
		public SharePointOnlineCredentials( string username, SecureString password )
		{
			this.UserName = username;
			this.Password = password;
		}

		public string UserName { get; }
		public SecureString Password { get; }
		public NetworkCredential GetCredential( Uri uri, string authType ) => new NetworkCredential( this.UserName, this.Password );
	}

	public class ServerException : Exception
	{
		public ServerException( string message, string serverErrorTypeName, int serverErrorCode = -2130575338 ) : base( message )
		{
			this.ServerErrorTypeName = serverErrorTypeName;
			this.ServerErrorCode = serverErrorCode;
		}

		public string ServerErrorTypeName { get; }
		public int ServerErrorCode { get; }
		public string ServerErrorValue { get; set; }
		public object ServerErrorDetails { get; set; }
		public string ServerStackTrace { get; set; } = "";
	}

	public class ServerObjectNullReferenceException : Exception
	{
		public ServerObjectNullReferenceException() : base( "The object is not found on the server." ) { }
	}

	public static class ClientObjectQueryableExtension
	{
		/// <summary>Names the properties of the items to load; every property is at hand, so the items come back as they are.</summary>
		public static IEnumerable<T> Include<T>( this IEnumerable<T> clientObjects, params Expression<Func<T, object>>[] retrievals ) where T : ClientObject => clientObjects;
	}

	public class IdcrlException : Exception
	{
		public IdcrlException( string message ) : base( message ) { }
	}

	public class ClientRequestException : Exception
	{
		public ClientRequestException( string message ) : base( message ) { }
	}

	public class ClientResult<T>
	{
		public ClientResult() { }
		public ClientResult( T value ) { this.Value = value; }
		public T Value { get; internal set; }
	}

	/// <summary>An object of the site; every property is at hand, so loading only ties it to the context.</summary>
	public class ClientObject
	{
		public ClientRuntimeContext Context { get; internal set; }
		public bool? ServerObjectIsNull { get; internal set; } = false;
		public object Tag { get; set; }
		public bool IsPropertyAvailable( string propertyName ) => true;
		public bool IsObjectPropertyInstantiated( string propertyName ) => true;
	}

	public class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
	{
		internal readonly List<T> Items = new List<T>();

		public ClientObjectCollection() { }
		internal ClientObjectCollection( IEnumerable<T> items ) { this.Items.AddRange( items ); }

		public int Count => this.Items.Count;
		public T this[ int index ] => this.Items[ index ];
		public bool AreItemsAvailable => true;
		public IEnumerator<T> GetEnumerator() => this.Items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
	}

	public sealed class ResourcePath
	{
		ResourcePath( string decodedUrl ) { this.DecodedUrl = decodedUrl; }
		public string DecodedUrl { get; }
		public static ResourcePath FromDecodedUrl( string decodedUrl ) => new ResourcePath( decodedUrl );
		public override string ToString() => this.DecodedUrl;
	}

	public enum PrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15, Web = 16 }

	public enum PermissionKind
	{
		EmptyMask = 0, ViewListItems = 1, AddListItems = 2, EditListItems = 3, DeleteListItems = 4, ApproveItems = 5,
		OpenItems = 6, ViewVersions = 7, DeleteVersions = 8, CancelCheckout = 9, ManagePermissions = 25, ViewPages = 27,
		Open = 28, EnumeratePermissions = 63, FullMask = 65
	}

	public class BasePermissions
	{
		readonly HashSet<PermissionKind> kinds = new HashSet<PermissionKind>();
		public void Set( PermissionKind kind ) => this.kinds.Add( kind );
		public bool Has( PermissionKind kind ) => this.kinds.Contains( PermissionKind.FullMask ) || this.kinds.Contains( kind );
		internal void Union( BasePermissions other ) { foreach( var k in other.kinds ) this.kinds.Add( k ); }
	}

	public enum RoleType { None, Guest, Reader, Contributor, WebDesigner, Administrator, Editor }

	public class RoleDefinition : ClientObject
	{
		public RoleDefinition( string name, RoleType roleTypeKind, params PermissionKind[] kinds )
		{
			this.Name = name;
			this.RoleTypeKind = roleTypeKind;
			foreach( var kind in kinds )
				this.BasePermissions.Set( kind );
		}

		public string Name { get; }
		public RoleType RoleTypeKind { get; }
		public BasePermissions BasePermissions { get; } = new BasePermissions();
	}

	public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition>
	{
		internal RoleDefinitionBindingCollection( IEnumerable<RoleDefinition> items ) : base( items ) { }
	}

	public class RoleAssignment : ClientObject
	{
		public RoleAssignment( Principal member, params RoleDefinition[] roles )
		{
			this.Member = member;
			this.RoleDefinitionBindings = new RoleDefinitionBindingCollection( roles );
		}

		public Principal Member { get; }
		public int PrincipalId => this.Member.Id;
		public RoleDefinitionBindingCollection RoleDefinitionBindings { get; }
	}

	public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment>
	{
		public RoleAssignment Add( Principal principal, params RoleDefinition[] roles )
		{
			var assignment = new RoleAssignment( principal, roles );
			this.Items.Add( assignment );
			return assignment;
		}
	}

	/// <summary>An object with permissions of its own or inherited from its parent.</summary>
	public class SecurableObject : ClientObject
	{
		internal SecurableObject ParentSecurable;
		readonly RoleAssignmentCollection own = new RoleAssignmentCollection();

		public bool HasUniqueRoleAssignments { get; set; }
		public RoleAssignmentCollection RoleAssignments => this.HasUniqueRoleAssignments || this.ParentSecurable == null ? this.own : this.ParentSecurable.RoleAssignments;

		public ClientResult<BasePermissions> GetUserEffectivePermissions( string userName )
		{
			var result = new BasePermissions();
			foreach( var assignment in this.RoleAssignments )
				if( assignment.Member.Includes( userName ) )
					foreach( var role in assignment.RoleDefinitionBindings )
						result.Union( role.BasePermissions );
			return new ClientResult<BasePermissions>( result );
		}

		public BasePermissions EffectiveBasePermissions =>
			this.GetUserEffectivePermissions( ClientContext.Current?.Login ?? "" ).Value;
	}
}
