// Stands in for the REST front of the cloud AI backends: an HTTP server on 127.0.0.1 that signs
// clients in at POST /login (API key check, bearer token in the body), answers GET /up, refuses
// calls without a valid token with 401, and hands every other call to the service.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackendServers.Http
{
	public class StandInRequest
	{
		public string Method { get; set; }
		public string Path { get; set; }
		public NameValueCollection Query { get; set; }
		public string ContentType { get; set; }
		public byte[] Body { get; set; }

		public string Text => Encoding.UTF8.GetString(Body);

		public JToken Json => JToken.Parse(Text);

		/// <summary>
		/// The parts of a multipart/form-data body by field name: (file name, bytes).
		/// </summary>
		public async Task<Dictionary<string, Tuple<string, byte[]>>> ReadMultipartAsync()
		{
			var content = new ByteArrayContent(Body);
			content.Headers.TryAddWithoutValidation("Content-Type", ContentType);
			var provider = await content.ReadAsMultipartAsync();
			var parts = new Dictionary<string, Tuple<string, byte[]>>();
			foreach (var part in provider.Contents)
			{
				var disposition = part.Headers.ContentDisposition;
				parts[disposition.Name.Trim('"')] = Tuple.Create(disposition.FileName?.Trim('"'), await part.ReadAsByteArrayAsync());
			}
			return parts;
		}
	}

	public class StandInReply
	{
		public StandInReply(HttpStatusCode status, string body, string contentType = "application/json")
		{
			Status = status;
			Body = body;
			ContentType = contentType;
		}

		public HttpStatusCode Status { get; }
		public string Body { get; }
		public string ContentType { get; }

		public static StandInReply Json(object value) => new StandInReply(HttpStatusCode.OK, JsonConvert.SerializeObject(value));

		public static StandInReply Error(HttpStatusCode status, string message) => new StandInReply(status, JsonConvert.SerializeObject(new { ErrorMessage = message }));
	}

	/// <summary>
	/// The shared HTTP plumbing of the stand-in services.
	/// </summary>
	public abstract class StandInHttpServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly HashSet<string> tokens = new HashSet<string>();

		protected StandInHttpServer(string apiKey, string basePath = "")
		{
			ApiKey = apiKey;
			BasePath = basePath;
			Port = FreePort();
			listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
			listener.Start();
			Task.Run(ListenAsync);
		}

		/// <summary>
		/// The API key the service accepts at login.
		/// </summary>
		public string ApiKey { get; }

		public int Port { get; }

		/// <summary>
		/// The path under which the service answers, as in its published address.
		/// </summary>
		public string BasePath { get; }

		public string Endpoint => $"http://127.0.0.1:{Port}{BasePath}";

		/// <summary>
		/// The logins made, successful or not, with the body format they came in.
		/// </summary>
		public List<string> Logins { get; } = new List<string>();

		/// <summary>
		/// Makes every token handed out so far invalid, as when they expire.
		/// </summary>
		public void ExpireTokens()
		{
			lock (tokens)
				tokens.Clear();
		}

		protected abstract Task<StandInReply> HandleAsync(StandInRequest request);

		public static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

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
				_ = Task.Run(() => ServeAsync(context));
			}
		}

		private async Task ServeAsync(HttpListenerContext context)
		{
			StandInReply reply;
			try
			{
				var body = new MemoryStream();
				await context.Request.InputStream.CopyToAsync(body);
				var request = new StandInRequest
				{
					Method = context.Request.HttpMethod,
					Path = context.Request.Url.AbsolutePath.StartsWith(BasePath + "/") ? context.Request.Url.AbsolutePath.Substring(BasePath.Length) : context.Request.Url.AbsolutePath,
					Query = HttpUtility.ParseQueryString(context.Request.Url.Query),
					ContentType = context.Request.ContentType,
					Body = body.ToArray()
				};
				reply = await RouteAsync(request, context.Request.Headers["Authorization"]);
			}
			catch (Exception ex)
			{
				reply = StandInReply.Error(HttpStatusCode.BadRequest, ex.GetBaseException().Message);
			}
			try
			{
				var bytes = Encoding.UTF8.GetBytes(reply.Body ?? string.Empty);
				context.Response.StatusCode = (int)reply.Status;
				context.Response.ContentType = reply.ContentType;
				context.Response.ContentLength64 = bytes.Length;
				await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
				context.Response.Close();
			}
			catch (Exception)
			{
			}
		}

		private async Task<StandInReply> RouteAsync(StandInRequest request, string authorization)
		{
			if (request.Path == "/up")
				return new StandInReply(HttpStatusCode.OK, "OK", "text/plain");
			if (request.Path == "/login" && request.Method == "POST")
				return Login(request);
			string token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7) : null;
			bool valid;
			lock (tokens)
				valid = token != null && tokens.Contains(token);
			if (!valid)
				return StandInReply.Error(HttpStatusCode.Unauthorized, "Unauthorized.");
			return await HandleAsync(request);
		}

		private StandInReply Login(StandInRequest request)
		{
			NameValueCollection fields;
			if (request.ContentType != null && request.ContentType.StartsWith("application/x-www-form-urlencoded"))
			{
				fields = HttpUtility.ParseQueryString(request.Text);
				Logins.Add("form");
			}
			else
			{
				fields = new NameValueCollection();
				foreach (var property in ((JObject)request.Json).Properties())
					fields[property.Name] = (string)property.Value;
				Logins.Add("json");
			}
			string clientId = fields["clientId"];
			if (fields["apiKey"] != ApiKey || string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(fields["secret"]) || string.IsNullOrEmpty(fields["vaultGuid"]))
				return StandInReply.Error(HttpStatusCode.Unauthorized, "Invalid credentials.");
			string jwt = Tokens.Issue(clientId, fields["vaultGuid"]);
			lock (tokens)
				tokens.Add(jwt);
			return new StandInReply(HttpStatusCode.OK, jwt, "text/plain");
		}

		public virtual void Dispose()
		{
			if (listener.IsListening)
				listener.Close();
		}
	}
}
