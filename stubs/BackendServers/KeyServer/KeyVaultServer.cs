// Stands in for the customer's key vault and its sign-in, where the backend clients read the key
// that signs the backends' tokens: an HTTP server on 127.0.0.1 that hands a bearer token to a client
// of a key the key server holds (POST /{tenant}/oauth2/v2.0/token, client credentials) and gives the
// public part of the signing key (JSON web key) for a key name to a bearer allowed that key
// (GET /keys/{name}); unknown credentials get 401, an unknown key 404, another client's key 403.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using BackendServers.Http;
using Newtonsoft.Json;

namespace BackendServers.KeyServer
{
	public class KeyVaultServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

		public KeyVaultServer(KeyServer keys)
		{
			Keys = keys;
			Port = StandInHttpServer.FreePort();
			listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
			listener.Start();
			Task.Run(ListenAsync);
		}

		public KeyServer Keys { get; }

		public int Port { get; }

		public string Uri => $"http://127.0.0.1:{Port}";

		private async Task ListenAsync()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				_ = Task.Run(() => Serve(context));
			}
		}

		private void Serve(HttpListenerContext context)
		{
			StandInReply reply;
			try
			{
				reply = Route(context.Request);
			}
			catch (Exception ex)
			{
				reply = StandInReply.Error(HttpStatusCode.BadRequest, ex.GetBaseException().Message);
			}
			var bytes = Encoding.UTF8.GetBytes(reply.Body);
			context.Response.StatusCode = (int)reply.Status;
			context.Response.ContentType = reply.ContentType;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		private StandInReply Route(HttpListenerRequest request)
		{
			string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
			if (request.HttpMethod == "POST" && path.Length == 4 && path[1] == "oauth2" && path[3] == "token")
			{
				string body;
				using (var reader = new StreamReader(request.InputStream))
					body = reader.ReadToEnd();
				var form = HttpUtility.ParseQueryString(body);
				string name = Keys.NameOf(path[0], form["client_id"], form["client_secret"]);
				if (form["grant_type"] != "client_credentials" || name == null)
					return StandInReply.Error(HttpStatusCode.Unauthorized, "Invalid client credentials.");
				string token = Guid.NewGuid().ToString("N");
				lock (tokens)
					tokens[token] = path[0] + "|" + form["client_id"];
				return StandInReply.Json(new { token_type = "Bearer", access_token = token, expires_in = 3600 });
			}
			if (request.HttpMethod == "GET" && path.Length == 2 && path[0] == "keys")
			{
				string authorization = request.Headers["Authorization"], client = null;
				lock (tokens)
					if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.TryGetValue(authorization.Substring(7), out client))
						return StandInReply.Error(HttpStatusCode.Unauthorized, "Unauthorized.");
				string holder = Keys.ClientOf(path[1]);
				if (holder == null)
					return StandInReply.Error(HttpStatusCode.NotFound, $"Key '{path[1]}' not found.");
				if (holder != client)
					return StandInReply.Error(HttpStatusCode.Forbidden, $"Access to key '{path[1]}' denied.");
				var key = Tokens.PublicKey;
				return StandInReply.Json(new { key = new { kid = $"{Uri}/keys/{path[1]}", kty = "RSA", n = Tokens.Encode(key.Modulus), e = Tokens.Encode(key.Exponent) } });
			}
			return StandInReply.Error(HttpStatusCode.NotFound, "Unknown operation " + request.Url.AbsolutePath);
		}

		public void Dispose()
		{
			if (listener.IsListening)
				listener.Close();
		}
	}
}
