using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using CyviRel.AuthenticationProviders;
using CyviRel.AuthenticationProviders.AuthenticationBridges;
using IdentityProvider;

namespace CyviRel.Host.Auth
{
	/// <summary>
	/// The desktop client's and the server's part towards the authentication plug-ins: both load a
	/// provider through the bridge, the client calls its client role, the server its server role,
	/// and the web server its web handler.
	/// </summary>
	public static class AuthVerbs
	{
		/// <summary>
		/// Null until auth-load succeeds. Every verb that goes through the provider throws a
		/// NullReferenceException before that.
		/// </summary>
		private static AuthenticationBridge bridge;
		private static StringDictionary configuration = new StringDictionary();
		private static IdentityProviderServer idp;
		/// <summary>
		/// Set by auth-dialog and used by the next auth-client only. That call resets it to null.
		/// </summary>
		private static string[] dialogAnswer;
		/// <summary>
		/// Fills the {client:KEY} placeholders that Pairs expands in later arguments.
		/// </summary>
		private static IStringDictionary lastClientResult;
		/// <summary>
		/// Every auth-web and auth-web-signin request shares this one session, so anything a
		/// handler stores in it carries over to later requests and verbs.
		/// </summary>
		private static System.Web.SessionState.HttpSessionStateContainer webSession = HostWorkerRequest.NewSession();

		public static AuthenticationBridge Bridge => bridge;
		public static StringDictionary Configuration => configuration;

		[Verb( "auth-load", "[name]: load a provider through the bridge (no name: the default SAML / AD FS provider)" )]
		static void Load( string[] args )
		{
			var name = args.Length > 0 ? args[ 0 ] : "";
			// The provider is loaded into a local and published only after Load returns. If Load
			// throws, the bridge that was loaded before stays in place.
			var loading = new AuthenticationBridge();
			loading.Load( name );
			bridge = loading;
			Console.WriteLine( $"loaded: client role {bridge.ClientRole.GetType().FullName}, server role {bridge.ServerRole.GetType().FullName} (host process {bridge.HostProcessID})" );
		}

		[Verb( "auth-close", "release the loaded provider" )]
		static void Close( string[] args )
		{
			bridge?.Close();
			bridge = null;
			Console.WriteLine( "closed" );
		}

		[Verb( "auth-config", "key=value ...: set configuration values ({idp} is the identity provider's address, {idp-cert} its certificate, {idp-key} its certificate with the key, {client:KEY} a value the last auth-client returned)" )]
		static void Config( string[] args )
		{
			foreach( var pair in Pairs( args ) )
				configuration[ pair.Key ] = pair.Value;
			Console.WriteLine( $"configuration: {configuration.Count} values" );
		}

		[Verb( "auth-config-clear", "empty the configuration" )]
		static void ConfigClear( string[] args )
		{
			// This replaces the instance instead of clearing it, so an object still holding the
			// previous dictionary keeps the previous values.
			configuration = new StringDictionary();
			Console.WriteLine( "configuration: 0 values" );
		}

		[Verb( "auth-idp-start", "start the identity provider stand-in on 127.0.0.1 (SAML and OpenID Connect)" )]
		static void IdpStart( string[] args )
		{
			// Only one identity provider is held at a time. Starting again disposes the running
			// one first.
			idp?.Dispose();
			idp = IdentityProviderServer.Start();
			Console.WriteLine( "identity provider at " + idp.BaseUrl );
		}

		[Verb( "auth-idp-user", "user [claim=value ...]: the user the identity provider signs in, and the claims it issues" )]
		static void IdpUser( string[] args )
		{
			// Needs auth-idp-start first and at least one argument, the user.
			idp.SignedInUser = args[ 0 ];
			// Cleared first, so claims given for an earlier user are not issued for this one.
			idp.Claims.Clear();
			foreach( var pair in Pairs( args.Skip( 1 ) ) )
				idp.Claims[ pair.Key ] = pair.Value;
			Console.WriteLine( "identity provider signs in " + idp.SignedInUser );
		}

		[Verb( "auth-idp-stop", "stop the identity provider stand-in" )]
		static void IdpStop( string[] args )
		{
			// The logout count is read before disposing. With no provider running, it prints 0.
			Console.WriteLine( $"identity provider stopped (logouts received: {idp?.LogoutCount ?? 0})" );
			idp?.Dispose();
			idp = null;
		}

		[Verb( "auth-dialog", "fill USER PASSWORD | cancel | close: how the user answers the next login dialog" )]
		static void Dialog( string[] args )
		{
			dialogAnswer = args;
			// The whole answer is stored, but only the action and the user are echoed, so a
			// password never reaches the console.
			Console.WriteLine( "next dialog: " + string.Join( " ", args.Take( 2 ) ) );
		}

		[Verb( "auth-client", "[key=value credentials]: the client's Authenticate through the loaded provider" )]
		static void Client( string[] args )
		{
			var credentials = Dictionary( Pairs( args ) );
			EventHandler answer = null;
			if( dialogAnswer != null )
			{
				// The answer is copied and cleared before Authenticate runs. It applies to this
				// one call even if Authenticate throws.
				var reply = dialogAnswer;
				dialogAnswer = null;
				// Authenticate blocks while its login dialog runs a modal message loop. Idle fires
				// inside that loop, which lets this handler reach the dialog.
				answer = ( s, e ) =>
				{
					var form = Application.OpenForms.Cast<Form>().FirstOrDefault( f => f.Modal );
					// Idle can fire before the dialog exists. With no modal form yet, the handler
					// waits for the next Idle.
					if( form == null )
						return;
					// The handler unsubscribes before answering, so it answers exactly one dialog
					// even if answering raises more Idle events.
					Application.Idle -= answer;
					AnswerDialog( form, reply );
				};
				Application.Idle += answer;
			}
			try
			{
				var result = bridge.ClientRole.Authenticate( credentials, configuration, out var cancelled );
				lastClientResult = result;
				Console.WriteLine( "cancelled by user: " + cancelled );
				Print( "result", result );
			}
			finally
			{
				// Removes the handler when no dialog ever appeared, so it cannot answer a dialog
				// of a later call. Removing a handler that was already removed does nothing.
				if( answer != null )
					Application.Idle -= answer;
			}
		}

		/// <summary>Plays the user: fills the dialog's text boxes and presses OK, presses Cancel, or closes the window.</summary>
		public static void AnswerDialog( Form form, string[] reply )
		{
			Console.WriteLine( $"  the user sees the dialog \"{form.Text}\" ({form.GetType().FullName})" );
			// The reply needs at least one element. "close" closes the window without pressing a
			// button, "fill" types the user and password (empty when omitted) and presses OK, and
			// any other word presses Cancel. Find searches nested controls, and Single throws
			// unless exactly one control has the name.
			if( reply[ 0 ] == "close" )
				form.Close();
			else if( reply[ 0 ] == "fill" )
			{
				form.Controls.Find( "usernameTextBox", true ).Single().Text = reply.Length > 1 ? reply[ 1 ] : "";
				form.Controls.Find( "passwordTextBox", true ).Single().Text = reply.Length > 2 ? reply[ 2 ] : "";
				( (Button)form.Controls.Find( "okButton", true ).Single() ).PerformClick();
			}
			else
				( (Button)form.Controls.Find( "cancelButton", true ).Single() ).PerformClick();
		}

		/// <summary>
		/// Created once and reused, so every auth-window passes the same handle under ParentHWND.
		/// </summary>
		private static Form mainWindow;

		[Verb( "auth-window", "the client's main window: its handle is what ParentHWND passes to the login windows" )]
		static void Window( string[] args )
		{
			if( mainWindow == null )
			{
				mainWindow = new Form { Text = "Client", ShowInTaskbar = false };
				mainWindow.CreateControl();
			}
			// The handle is stored as a decimal string, which the provider reads as the owner of
			// its login windows.
			configuration[ "ParentHWND" ] = mainWindow.Handle.ToInt32().ToString();
			Console.WriteLine( "client window ready" );
		}

		[Verb( "auth-consent", "the client asks an administrator's consent through the loaded provider" )]
		static void Consent( string[] args )
		{
			bridge.ClientRole.GetAdminConsent( new StringDictionary(), configuration, out var cancelled );
			Console.WriteLine( "cancelled by user: " + cancelled );
			if( idp != null )
				Console.WriteLine( "identity provider consents: " + idp.AdminConsentCount );
		}

		[Verb( "auth-server", "key=value ...: the server's Validate of the given authentication data" )]
		static void Server( string[] args )
		{
			// The arguments become the authentication data, with the same placeholder expansion as
			// auth-config.
			var claims = bridge.ServerRole.Validate( Dictionary( Pairs( args ) ), configuration );
			Print( "claims", claims );
		}

		[Verb( "auth-metadata", "the server imports the identity provider's metadata into the configuration" )]
		static void Metadata( string[] args )
		{
			bridge.ServerRole.UpdateConfigurationFromMetadata( configuration, out var common, out var client, out var server );
			Print( "common", common );
			Print( "client", client );
			Print( "server", server );
			// Merged after printing, in the order common, client, server, so a key in a later part
			// overwrites the same key from an earlier one. Parts that come back null are skipped.
			foreach( var part in new[] { common, client, server } )
				if( part != null )
					for( int i = 0; i < part.Keys.Count; i++ )
						configuration[ part.Keys[ i ] ] = part[ part.Keys[ i ] ];
		}

		[Verb( "auth-logout", "[idToken]: the client's logout through the loaded provider" )]
		static void Logout( string[] args )
		{
			var supported = bridge.ClientRole.SupportsLogout( configuration );
			Console.WriteLine( "logout supported: " + supported );
			if( supported )
				bridge.ClientRole.LogOut( configuration, args.Length > 0 ? args[ 0 ] : null );
			if( idp != null )
				Console.WriteLine( "identity provider logouts: " + idp.LogoutCount );
		}

		/// <summary>The web server finds the provider's web role by type in the loaded provider's assembly.</summary>
		public static IWebAuthentication WebRole()
		{
			Type[] types;
			try
			{
				// GetTypes throws when some types cannot be loaded. The exception still carries
				// the loadable ones, with nulls in place of the rest.
				types = bridge.ServerRole.GetType().Assembly.GetTypes();
			}
			catch( System.Reflection.ReflectionTypeLoadException e )
			{
				// Types that need framework parts the runtime lacks (Mono has no WIF token handlers) are skipped.
				types = e.Types.Where( t => t != null ).ToArray();
			}
			// The provider assembly must hold exactly one concrete IWebAuthentication type, or
			// Single throws. A new instance is created on every call.
			var type = types.Single( t => typeof( IWebAuthentication ).IsAssignableFrom( t ) && !t.IsAbstract );
			return (IWebAuthentication)Activator.CreateInstance( type );
		}

		[Verb( "auth-web-methods", "endpoint: the sign-in methods and logout address the web server offers" )]
		static void WebMethods( string[] args )
		{
			var web = WebRole();
			foreach( var method in web.GetAuthenticationMethods( configuration, args[ 0 ] ) )
				Console.WriteLine( $"  method {method.Name} ({method.Type}) {method.LoginEndpoint}{( method.IsDefault ? " default" : "" )}" );
			Console.WriteLine( "  logout " + ( web.GetLogoutEndpoint( configuration, args[ 0 ] ) ?? "(none)" ) );
		}

		[Verb( "auth-web", "GET|POST url [key=value form] [X-Action=... Authorization=...]: one request to the provider's web handler" )]
		static void Web( string[] args )
		{
			// The url goes through Pairs as a "url=" pair so that {idp} and {client:KEY} in it are
			// expanded like any other value. ToDictionary throws if a key is given twice.
			var request = WebRequest( args[ 0 ], Pairs( new[] { "url=" + args[ 1 ] } ).Single().Value, Pairs( args.Skip( 2 ) ).ToDictionary( p => p.Key, p => p.Value ) );
			Console.WriteLine( $"  status {request.Status}" + ( request.ResponseHeaders.TryGetValue( "Location", out var location ) ? " location " + Shorten( location ) : "" ) );
		}

		[Verb( "auth-web-signin", "endpoint path: a browser opens the web handler's sign-in path and follows it through the identity provider" )]
		static void WebSignIn( string[] args )
		{
			var endpoint = args[ 0 ];
			var browser = new HostBrowser( endpoint, () => WebRole().CreateHandler( "vault", configuration, endpoint, new ServerCommunication( bridge, configuration ) ) ) { Session = webSession };
			// The attempt parameter is joined with "&" when the path already has a query. For
			// example, "signin" becomes endpoint/signin?attempt=web-1, and "signin?x=1" becomes
			// endpoint/signin?x=1&attempt=web-1.
			var last = browser.Open( endpoint + "/" + args[ 1 ] + ( args[ 1 ].Contains( "?" ) ? "&" : "?" ) + "attempt=web-1" );
			foreach( var visit in browser.Visited )
				Console.WriteLine( "  browser: " + Shorten( visit ) );
			// Prints an empty status when the browser returned no response.
			Console.WriteLine( $"  status {last?.Status}" );
		}

		private static HostWorkerRequest WebRequest( string method, string url, IDictionary<string, string> values )
		{
			// Keys starting with "X-" and the exact key "Authorization" become headers. The match
			// is case-sensitive, so "authorization" lands in the form.
			Func<string, bool> isHeader = key => key.StartsWith( "X-" ) || key == "Authorization";
			var headers = values.Where( v => isHeader( v.Key ) ).ToDictionary( v => v.Key, v => v.Value );
			var form = values.Where( v => !isHeader( v.Key ) ).ToList();
			// Only a POST gets a body. For GET, the non-header values are dropped.
			var body = method == "POST" ? string.Join( "&", form.Select( v => HttpUtility.UrlEncode( v.Key ) + "=" + HttpUtility.UrlEncode( v.Value ) ) ) : null;
			var endpoint = url.Split( '?' )[ 0 ];
			endpoint = endpoint.Substring( 0, endpoint.LastIndexOf( '/' ) );
			var handler = WebRole().CreateHandler( "vault", configuration, endpoint, new ServerCommunication( bridge, configuration ) );
			return new HostWorkerRequest( method, url, body, headers ) { Session = webSession }.Process( handler );
		}

		private static string Shorten( string url ) => url.Length > 100 ? url.Substring( 0, 100 ) + "..." : url;

		/// <summary>
		/// Lazy: placeholders are expanded and malformed arguments throw only when the result is
		/// enumerated.
		/// </summary>
		private static IEnumerable<KeyValuePair<string, string>> Pairs( IEnumerable<string> args )
		{
			foreach( var arg in args )
			{
				// The split is at the first '=', so values may contain '='. For example, "a=b=c"
				// gives key "a" and value "b=c".
				var i = arg.IndexOf( '=' );
				if( i < 0 )
					throw new ArgumentException( "expected key=value: " + arg );
				// The two characters backslash and n become a newline, so multi-line values fit on
				// one command line.
				var value = arg.Substring( i + 1 ).Replace( "\\n", "\n" );
				// The {idp...} placeholders are replaced only while an identity provider runs.
				// Otherwise they stay as typed. {idp-key} is the certificate with its key,
				// exported as PFX with an empty password.
				if( idp != null )
					value = value.Replace( "{idp-cert}", idp.CertificateBase64 ).Replace( "{idp}", idp.BaseUrl )
						.Replace( "{idp-key}", Convert.ToBase64String( idp.Certificate.Export( System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, "" ) ) );
				// An unknown key, or no auth-client result yet, expands to an empty string.
				value = Regex.Replace( value, @"\{client:([^}]*)\}", m => lastClientResult?.GetValueOrDefault( m.Groups[ 1 ].Value, "" ) ?? "" );
				yield return new KeyValuePair<string, string>( arg.Substring( 0, i ), value );
			}
		}

		private static StringDictionary Dictionary( IEnumerable<KeyValuePair<string, string>> pairs )
		{
			var d = new StringDictionary();
			// A later pair with the same key overwrites an earlier one.
			foreach( var pair in pairs )
				d[ pair.Key ] = pair.Value;
			return d;
		}

		public static void Print( string title, IStringDictionary values )
		{
			if( values == null )
			{
				Console.WriteLine( $"  {title}: (none)" );
				return;
			}
			Console.WriteLine( $"  {title}: {values.Count} values" );
			for( int i = 0; i < values.Keys.Count; i++ )
			{
				var key = values.Keys[ i ];
				var value = values[ key ] ?? "";
				// The value is cut to 80 characters before newlines are shown as " | ", so each
				// newline counts as one character of the 80.
				Console.WriteLine( $"    {key} = {( value.Length > 80 ? value.Substring( 0, 80 ) + "..." : value ).Replace( "\n", " | " )}" );
			}
		}
	}

	/// <summary>
	/// The server's callback for web handlers: validates the authentication data with the loaded
	/// provider's server role and signs the user in.
	/// </summary>
	public class ServerCommunication : IServerCommunication
	{
		private readonly AuthenticationBridge bridge;
		private readonly IStringDictionary configuration;

		public ServerCommunication( AuthenticationBridge bridge, IStringDictionary configuration )
		{
			this.bridge = bridge;
			this.configuration = configuration;
		}

		public AuthenticationResult Authenticate( HttpContext httpContext, IStringDictionary authdata, string attempt )
		{
			return Authenticate( httpContext, authdata, attempt, null );
		}

		/// <summary>
		/// Validates with the configuration captured at construction. The redirect address is only
		/// echoed in the log line.
		/// </summary>
		public AuthenticationResult Authenticate( HttpContext httpContext, IStringDictionary authdata, string attempt, string redirectUrl )
		{
			var claims = bridge.ServerRole.Validate( authdata, configuration );
			Console.WriteLine( $"  server signed in attempt '{attempt}'" + ( redirectUrl != null ? " (then to " + redirectUrl + ")" : "" ) );
			AuthVerbs.Print( "claims", claims );
			return new AuthenticationResult( attempt, claims );
		}
	}
}
