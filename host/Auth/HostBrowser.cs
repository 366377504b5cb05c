using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;

namespace CyviRel.Host.Auth
{
	/// <summary>
	/// A user's web browser between the web server's authentication handler and the identity
	/// provider: follows redirects and submits the pages that post a form back by themselves.
	/// Requests to the web server's endpoint go to the handler, others over HTTP.
	/// </summary>
	public class HostBrowser
	{
		private readonly string endpoint;
		private readonly Func<IHttpHandler> handler;
		private readonly HttpClient client = new HttpClient( new HttpClientHandler { AllowAutoRedirect = false } );

		public HostBrowser( string endpoint, Func<IHttpHandler> handler )
		{
			this.endpoint = endpoint;
			this.handler = handler;
		}

		public HttpSessionStateContainer Session { get; set; } = HostWorkerRequest.NewSession();

		/// <summary>Addresses visited, in order.</summary>
		public List<string> Visited { get; } = new List<string>();

		/// <summary>Opens the address and follows the answers until a page stays; returns the last handler request.</summary>
		public HostWorkerRequest Open( string url, IDictionary<string, string> headers = null )
		{
			string method = "GET", body = null;
			HostWorkerRequest last = null;
			for( int hop = 0; hop < 20; hop++ )
			{
				Visited.Add( method + " " + url );
				string location = null, page;
				if( url.StartsWith( endpoint, StringComparison.OrdinalIgnoreCase ) )
				{
					last = new HostWorkerRequest( method, url, body, headers ) { Session = Session }.Process( handler() );
					last.ResponseHeaders.TryGetValue( "Location", out location );
					page = last.ResponseBody;
				}
				else
				{
					var request = new HttpRequestMessage( method == "POST" ? HttpMethod.Post : HttpMethod.Get, url );
					if( body != null )
						request.Content = new StringContent( body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded" );
					var response = client.SendAsync( request ).Result;
					location = response.Headers.Location == null ? null : new Uri( new Uri( url ), response.Headers.Location ).AbsoluteUri;
					page = response.Content.ReadAsStringAsync().Result;
				}
				headers = null;
				if( location != null )
				{
					method = "GET"; body = null; url = location;
					continue;
				}
				// A page that posts its form by itself (as identity providers answer with the POST binding).
				var form = Regex.Match( page ?? "", "<form[^>]*method=\"POST\"[^>]*action=\"([^\"]*)\"", RegexOptions.IgnoreCase );
				if( !form.Success )
					return last;
				var fields = Regex.Matches( page, "name=\"([^\"]*)\" value=\"([^\"]*)\"" ).Cast<Match>()
					.Select( m => HttpUtility.UrlEncode( m.Groups[ 1 ].Value ) + "=" + HttpUtility.UrlEncode( HttpUtility.HtmlDecode( m.Groups[ 2 ].Value ) ) );
				method = "POST"; body = string.Join( "&", fields ); url = HttpUtility.HtmlDecode( form.Groups[ 1 ].Value );
			}
			throw new InvalidOperationException( "Too many redirects." );
		}
	}
}
