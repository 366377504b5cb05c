// Stands in for the cloud computer-vision REST API (v1.0 "analyze" and "ocr"): an HTTP server on
// 127.0.0.1 that checks the subscription key header, decodes the posted image and computes its
// answer from the pixels: image format and size, colour tags and captions, a category, and the
// text drawn in the dot-matrix font of Glyphs. It finds no faces.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace VisionApi
{
	public sealed class VisionServer : IDisposable
	{
		static readonly string[] languages = { "unk", "zh-Hans", "zh-Hant", "cs", "da", "nl", "en", "fi", "fr", "de", "el", "hu", "it", "ja", "ko", "nb", "pl", "pt", "ru", "es", "sv", "tr", "ar", "ro", "sr-Cyrl", "sr-Latn", "sk" };

		readonly string subscriptionKey;
		readonly HttpListener listener = new HttpListener();
		Thread thread;
		int requests;

		public VisionServer(string subscriptionKey)
		{
			this.subscriptionKey = subscriptionKey;
		}

		public int Port { get; private set; }

		/// <summary>The service root the client appends "analyze?..." and "ocr?..." to.</summary>
		public string UriBase => "http://127.0.0.1:" + this.Port + "/vision/v1.0/";

		/// <summary>Requests served so far.</summary>
		public int Requests => this.requests;

		public VisionServer Start()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			this.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			this.listener.Prefixes.Add("http://127.0.0.1:" + this.Port + "/");
			this.listener.Start();
			this.thread = new Thread(Serve) { IsBackground = true, Name = "vision server" };
			this.thread.Start();
			return this;
		}

		public void Dispose()
		{
			this.listener.Close();
		}

		void Serve()
		{
			while (this.listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = this.listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(_ => Answer(context));
			}
		}

		void Answer(HttpListenerContext context)
		{
			Interlocked.Increment(ref this.requests);
			int status;
			JObject answer;
			try
			{
				status = Handle(context.Request, out answer);
			}
			catch (Exception e)
			{
				status = 500;
				answer = Error("InternalServerError", e.Message);
			}
			var body = Encoding.UTF8.GetBytes(answer.ToString());
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json; charset=utf-8";
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		int Handle(HttpListenerRequest request, out JObject answer)
		{
			var path = request.Url.AbsolutePath.TrimEnd('/');
			var operation = path.Substring(path.LastIndexOf('/') + 1);
			if (request.HttpMethod != "POST" || !path.StartsWith("/vision/v1.0/") || (operation != "analyze" && operation != "ocr"))
			{
				answer = Error("NotFound", "Resource not found");
				return 404;
			}
			if (request.Headers["Ocp-Apim-Subscription-Key"] != this.subscriptionKey)
			{
				answer = new JObject { ["statusCode"] = 401, ["message"] = "Access denied due to invalid subscription key. Make sure you are subscribed to an API you are trying to call and provide the right key." };
				return 401;
			}
			var content = new MemoryStream();
			request.InputStream.CopyTo(content);
			var bytes = content.ToArray();
			var format = Format(bytes);
			if (format == null)
			{
				answer = Error("InvalidImageFormat", "Input data is not a valid image.");
				return 400;
			}
			if (bytes.Length >= 4 * 1024 * 1024)
			{
				answer = Error("InvalidImageSize", "Input image is too large.");
				return 400;
			}
			Color[,] pixels;
			using (var image = new Bitmap(new MemoryStream(bytes)))
			{
				if (image.Width < 50 || image.Height < 50)
				{
					answer = Error("InvalidImageSize", "Image must be at least 50 pixels in width and height");
					return 400;
				}
				pixels = new Color[image.Width, image.Height];
				for (var x = 0; x < image.Width; x++)
					for (var y = 0; y < image.Height; y++)
						pixels[x, y] = image.GetPixel(x, y);
			}
			var text = Glyphs.Read(pixels);
			if (operation == "ocr")
			{
				var language = request.QueryString["language"] ?? "unk";
				if (!languages.Contains(language))
				{
					answer = Error("NotSupportedLanguage", "Specified language is not supported.");
					return 400;
				}
				answer = Ocr(text, language);
				return 200;
			}
			var features = (request.QueryString["visualFeatures"] ?? "categories").Split(',').Select(f => f.Trim().ToLowerInvariant()).ToList();
			answer = Analyze(pixels, text, features);
			answer["metadata"] = new JObject { ["width"] = pixels.GetLength(0), ["height"] = pixels.GetLength(1), ["format"] = format };
			return 200;
		}

		static JObject Ocr(List<List<Glyphs.Word>> text, string language)
		{
			var lines = new JArray(text.Select(line => new JObject
			{
				["boundingBox"] = Box(Rectangle.Union(line.First().Box, line.Last().Box)),
				["words"] = new JArray(line.Select(w => new JObject { ["boundingBox"] = Box(w.Box), ["text"] = w.Text }))
			}));
			var regions = new JArray();
			if (text.Count > 0)
			{
				var all = text.SelectMany(l => l).Select(w => w.Box).Aggregate(Rectangle.Union);
				regions.Add(new JObject { ["boundingBox"] = Box(all), ["lines"] = lines });
			}
			// With language "unk" this stub always reports "en", where the service reports the
			// language it detects; textAngle and orientation are fixed here, where the service
			// measures them.
			return new JObject { ["language"] = language == "unk" ? "en" : language, ["textAngle"] = 0.0, ["orientation"] = "Up", ["regions"] = regions };
		}

		static JObject Analyze(Color[,] pixels, List<List<Glyphs.Word>> text, List<string> features)
		{
			// Share of the image's pixels per colour name, largest first.
			var counts = new Dictionary<string, int>();
			foreach (var color in pixels)
			{
				var name = ColorName(color);
				counts[name] = (counts.ContainsKey(name) ? counts[name] : 0) + 1;
			}
			var shares = counts.Select(c => new { Name = c.Key, Share = Math.Round((double)c.Value / pixels.Length, 3) })
				.Where(c => c.Share >= 0.05).OrderByDescending(c => c.Share).ToList();
			var words = text.SelectMany(l => l).Select(w => w.Text).ToList();
			var answer = new JObject { ["requestId"] = Guid.NewGuid().ToString() };
			if (features.Contains("categories"))
			{
				answer["categories"] = words.Count > 0
					? new JArray(new JObject { ["name"] = "text_", ["score"] = Math.Round((double)words.Count(w => !w.Contains('?')) / words.Count, 3) })
					: new JArray(new JObject { ["name"] = "abstract_", ["score"] = shares[0].Share });
			}
			if (features.Contains("tags"))
			{
				var tags = new JArray(shares.Select(s => new JObject { ["name"] = s.Name, ["confidence"] = s.Share }));
				if (words.Count > 0)
					tags.Add(new JObject { ["name"] = "text", ["confidence"] = 1.0 });
				answer["tags"] = tags;
			}
			if (features.Contains("description"))
			{
				var caption = words.Count > 0
					? "the text \"" + string.Join(" ", words) + "\" on a " + shares[0].Name + " background"
					: "a " + string.Join(" and ", shares.Take(2).Select(s => s.Name)) + " image";
				answer["description"] = new JObject
				{
					["tags"] = new JArray(shares.Select(s => s.Name).Concat(words.Count > 0 ? new[] { "text" } : new string[0])),
					["captions"] = new JArray(new JObject { ["text"] = caption, ["confidence"] = shares[0].Share })
				};
			}
			if (features.Contains("faces"))
				answer["faces"] = new JArray();
			return answer;
		}

		static string ColorName(Color color)
		{
			var brightness = color.GetBrightness();
			if (color.GetSaturation() < 0.2f || brightness < 0.1f || brightness > 0.95f)
				return brightness > 0.8f ? "white" : brightness < 0.25f ? "black" : "gray";
			var hue = color.GetHue();
			return hue < 20 || hue >= 340 ? "red" : hue < 45 ? "orange" : hue < 70 ? "yellow" : hue < 170 ? "green" : hue < 260 ? "blue" : "purple";
		}

		static string Format(byte[] bytes)
		{
			if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G')
				return "Png";
			if (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8)
				return "Jpeg";
			if (bytes.Length > 6 && bytes[0] == (byte)'G' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F')
				return "Gif";
			if (bytes.Length > 2 && bytes[0] == (byte)'B' && bytes[1] == (byte)'M')
				return "Bmp";
			return null;
		}

		static string Box(Rectangle r) => r.X + "," + r.Y + "," + r.Width + "," + r.Height;

		static JObject Error(string code, string message) =>
			new JObject { ["code"] = code, ["requestId"] = Guid.NewGuid().ToString(), ["message"] = message };
	}
}
