// Stand-in for the telemetry cloud service's ingestion endpoint (POST {IngestionEndpoint}/v2/track,
// gzip-compressed or plain newline-delimited JSON envelopes). It listens on 127.0.0.1 only, keeps every
// envelope that arrives and answers the way the service does, so the telemetry client sees its items accepted.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TelemetryIngestion
{
	public sealed class IngestionEndpoint : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		readonly List<JObject> items = new List<JObject>();
		readonly Thread thread;

		public IngestionEndpoint(int port = 0)
		{
			Port = port == 0 ? FreePort() : port;
			listener.Prefixes.Add(Url);
			listener.Start();
			thread = new Thread(Serve) { IsBackground = true };
			thread.Start();
		}

		public int Port { get; }

		public string Url => "http://127.0.0.1:" + Port + "/";

		/// <summary>A connection string that points the telemetry client at this endpoint.</summary>
		public string ConnectionString(string instrumentationKey) => "InstrumentationKey=" + instrumentationKey + ";IngestionEndpoint=" + Url;

		/// <summary>Envelopes received so far.</summary>
		public IList<JObject> Items
		{
			get { lock (items) return items.ToList(); }
		}

		/// <summary>Waits until an envelope matches or the time runs out.</summary>
		public JObject WaitFor(Func<JObject, bool> match, TimeSpan timeout)
		{
			var end = DateTime.UtcNow + timeout;
			lock (items)
			{
				while (true)
				{
					var found = items.FirstOrDefault(match);
					if (found != null || DateTime.UtcNow >= end)
						return found;
					Monitor.Wait(items, TimeSpan.FromMilliseconds(100));
				}
			}
		}

		static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					Handle(context);
				}
				catch (Exception)
				{
					context.Response.StatusCode = 400;
					context.Response.Close();
				}
			}
		}

		void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			Stream body = request.InputStream;
			if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
				body = new GZipStream(body, CompressionMode.Decompress);
			string text;
			using (var reader = new StreamReader(body, Encoding.UTF8))
				text = reader.ReadToEnd();

			var received = new List<JObject>();
			if (request.HttpMethod == "POST" && request.Url.AbsolutePath.EndsWith("/track"))
			{
				foreach (var line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
				{
					if (line.Trim().Length > 0)
						received.Add(JObject.Parse(line));
				}
			}
			lock (items)
			{
				items.AddRange(received);
				Monitor.PulseAll(items);
			}

			var answer = new JObject
			{
				["itemsReceived"] = received.Count,
				["itemsAccepted"] = received.Count,
				["errors"] = new JArray()
			};
			var bytes = Encoding.UTF8.GetBytes(answer.ToString());
			context.Response.StatusCode = 200;
			context.Response.ContentType = "application/json";
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
