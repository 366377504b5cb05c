using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.SessionState;

namespace CyviRel.Host.Auth
{
	/// <summary>
	/// The web server's side of one request to an authentication web handler: carries the URL,
	/// method, headers and form body in, and collects the status, headers and body that go out.
	/// </summary>
	public class HostWorkerRequest : HttpWorkerRequest
	{
		private readonly Uri url;
		private readonly string method;
		private readonly byte[] body;
		private readonly IDictionary<string, string> requestHeaders;
		private readonly MemoryStream output = new MemoryStream();

		public HostWorkerRequest( string method, string url, string formBody = null, IDictionary<string, string> headers = null )
		{
			this.method = method;
			this.url = new Uri( url );
			this.body = formBody == null ? new byte[ 0 ] : Encoding.UTF8.GetBytes( formBody );
			this.requestHeaders = new Dictionary<string, string>( headers ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase );
			if( formBody != null )
				this.requestHeaders[ "Content-Type" ] = "application/x-www-form-urlencoded";
			this.requestHeaders[ "Host" ] = this.url.Authority;
		}

		public int Status { get; private set; } = 200;
		public IDictionary<string, string> ResponseHeaders { get; } = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
		public string ResponseBody => Encoding.UTF8.GetString( output.ToArray() );

		/// <summary>The browser's session on the web server, when the handler keeps one.</summary>
		public HttpSessionStateContainer Session { get; set; }

		static HostWorkerRequest()
		{
			// The web application's root, as the web server's hosting sets it before any request.
			if( AppDomain.CurrentDomain.GetData( ".appVPath" ) == null )
			{
				AppDomain.CurrentDomain.SetData( ".appVPath", "/" );
				AppDomain.CurrentDomain.SetData( ".appPath", AppDomain.CurrentDomain.BaseDirectory );
			}
		}

		public HttpContext CreateContext()
		{
			var context = new HttpContext( this );
			// The web server runs handlers in IIS's integrated pipeline, where they may change the request's
			// headers; Mono's request headers stay read-only unless the collection is opened as there.
			typeof( NameObjectCollectionBase ).GetProperty( "IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic ).SetValue( context.Request.Headers, false );
			if( Session != null )
				SessionStateUtility.AddHttpSessionStateToContext( context, Session );
			HttpContext.Current = context;
			return context;
		}

		public static HttpSessionStateContainer NewSession() =>
			new HttpSessionStateContainer( Guid.NewGuid().ToString( "N" ), new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false );

		/// <summary>Runs the handler on this request and sends the response.</summary>
		public HostWorkerRequest Process( IHttpHandler handler )
		{
			var context = CreateContext();
			try
			{
				handler.ProcessRequest( context );
				context.Response.Flush();
			}
			finally
			{
				// Only for the request: the web configuration it brings along must not stay for other code.
				HttpContext.Current = null;
			}
			return this;
		}

		public override string GetUriPath() => url.AbsolutePath;
		public override string GetQueryString() => url.Query.TrimStart( '?' );
		public override string GetRawUrl() => url.PathAndQuery;
		public override string GetHttpVerbName() => method;
		public override string GetHttpVersion() => "HTTP/1.1";
		public override string GetRemoteAddress() => "127.0.0.1";
		public override int GetRemotePort() => 0;
		public override string GetLocalAddress() => "127.0.0.1";
		public override int GetLocalPort() => url.Port;
		public override string GetServerName() => url.Host;
		public override string GetProtocol() => url.Scheme;
		public override bool IsSecure() => url.Scheme == "https";
		public override string GetFilePath() => url.AbsolutePath;
		public override string GetAppPath() => "/";
		public override string GetAppPathTranslated() => AppDomain.CurrentDomain.BaseDirectory;
		public override string GetFilePathTranslated() => AppDomain.CurrentDomain.BaseDirectory;
		public override string GetPathInfo() => "";
		public override string MapPath( string virtualPath ) =>
			Path.Combine( AppDomain.CurrentDomain.BaseDirectory, ( virtualPath ?? "" ).TrimStart( '~', '/' ).Replace( '/', Path.DirectorySeparatorChar ) );
		public override byte[] GetPreloadedEntityBody() => body;
		public override int GetPreloadedEntityBodyLength() => body.Length;
		public override int GetTotalEntityBodyLength() => body.Length;
		public override bool IsEntireEntityBodyIsPreloaded() => true;
		public override int ReadEntityBody( byte[] buffer, int size ) => 0;

		public override string GetKnownRequestHeader( int index )
		{
			requestHeaders.TryGetValue( GetKnownRequestHeaderName( index ), out var value );
			if( index == HeaderContentLength )
				return body.Length.ToString();
			return value;
		}

		public override string GetUnknownRequestHeader( string name )
		{
			requestHeaders.TryGetValue( name, out var value );
			return value;
		}

		public override string[][] GetUnknownRequestHeaders()
		{
			var list = new List<string[]>();
			foreach( var header in requestHeaders )
				if( GetKnownRequestHeaderIndex( header.Key ) < 0 )
					list.Add( new[] { header.Key, header.Value } );
			return list.ToArray();
		}

		public override void SendStatus( int statusCode, string statusDescription ) { Status = statusCode; }
		public override void SendKnownResponseHeader( int index, string value ) { ResponseHeaders[ GetKnownResponseHeaderName( index ) ] = value; }
		public override void SendUnknownResponseHeader( string name, string value ) { ResponseHeaders[ name ] = value; }
		public override void SendResponseFromMemory( byte[] data, int length ) { output.Write( data, 0, length ); }
		public override void SendResponseFromFile( string filename, long offset, long length ) { }
		public override void SendResponseFromFile( IntPtr handle, long offset, long length ) { }
		public override void FlushResponse( bool finalFlush ) { }
		public override void EndOfRequest() { }
	}
}
