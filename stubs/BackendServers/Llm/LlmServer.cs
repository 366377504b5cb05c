// Stands in for the cloud LLM service (/summarize, /ask, /translate, /extract, /rank, /chat,
// /feedback, /save-metadata-feedback, /usage, /valuelistindex). A language model cannot be had, so
// it answers plainly from its input: the leading sentences as a summary, the sentence that shares
// most words with a question as the answer, "Name: value" lines as extracted properties, word
// overlap for ranking, and in chat it calls the first tool it is offered before answering from the
// tool's result. It counts the requests it serves for the usage statistics, in all and by the
// request's user id.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BackendServers.Http;

namespace BackendServers.Llm
{
	public class LlmServer : StandInHttpServer
	{
		private readonly DateTime started = DateTime.UtcNow.Date;
		private int inquiries;
		private readonly ConcurrentDictionary<string, int> userInquiries = new ConcurrentDictionary<string, int>();
		private int valueListOperations;

		public LlmServer(string apiKey, long maxInquiryCount = 1000) : base(apiKey)
		{
			MaxInquiryCount = maxInquiryCount;
		}

		public long MaxInquiryCount { get; }

		/// <summary>
		/// The feedback received, by prompt history id.
		/// </summary>
		public Dictionary<string, JObject> Feedback { get; } = new Dictionary<string, JObject>();

		/// <summary>
		/// The value-list items indexed, by operation id.
		/// </summary>
		public Dictionary<int, List<string>> ValueListIndex { get; } = new Dictionary<int, List<string>>();

		private static IEnumerable<string> Sentences(string text) =>
			Regex.Split(text ?? string.Empty, @"(?<=[.!?])\s+|\n+").Select(s => s.Trim()).Where(s => s.Length > 0);

		private static HashSet<string> Words(string text) =>
			new HashSet<string>(Regex.Matches(text ?? string.Empty, @"\w+").Cast<Match>().Select(m => m.Value.ToLowerInvariant()));

		private static List<string> Texts(JToken request) =>
			(request["Files"] as JArray ?? new JArray()).Select(f => (string)f["PlainText"]).Where(t => !string.IsNullOrEmpty(t)).ToList();

		private JObject Completed(JToken request, string completionName, string completion, string prompt)
		{
			lock (this)
				inquiries++;
			userInquiries.AddOrUpdate((string)request["UserId"] ?? "", 1, (user, count) => count + 1);
			return new JObject
			{
				[completionName] = completion,
				["PromptTokens"] = Words(prompt).Count,
				["CompletionTokens"] = Words(completion).Count,
				["PromptHistoryId"] = Guid.NewGuid().ToString("N"),
				["ErrorCode"] = 0,
				["HttpStatusCode"] = 200
			};
		}

		protected override async Task<StandInReply> HandleAsync(StandInRequest request)
		{
			switch (request.Path)
			{
				case "/summarize":
				{
					var texts = Texts(request.Json);
					int count = new[] { 1, 3, 5 }[Math.Min(2, (int?)request.Json["SummaryLength"] ?? 1)];
					return Json(Completed(request.Json, "summary", string.Join(" ", texts.SelectMany(t => Sentences(t).Take(count))), string.Join(" ", texts)));
				}
				case "/ask":
				{
					var json = request.Json;
					var question = new HashSet<string>(Words((string)json["Question"]).Where(w => w.Length > 3));
					var best = Texts(json).SelectMany(Sentences).OrderByDescending(s => Words(s).Count(question.Contains)).FirstOrDefault();
					if (best == null || Words(best).Count(question.Contains) == 0)
						return Json(Error("answer", "The answer was not found in the text.", 10));
					return Json(Completed(json, "answer", best, string.Join(" ", Texts(json))));
				}
				case "/translate":
				{
					var json = request.Json;
					var reply = Completed(json, "translation", string.Join("\n", Texts(json)), string.Join(" ", Texts(json)));
					reply["ParsedTargetLanguage"] = (string)json["Language"];
					reply["TranslationSucceeded"] = false;
					reply["TranslationFailedReason"] = "No language model is available; the text is returned as it is.";
					return Json(reply);
				}
				case "/extract":
				{
					var parts = await request.ReadMultipartAsync();
					var json = JToken.Parse(Encoding.UTF8.GetString(parts["request"].Item2));
					var texts = Texts(json).Concat(parts.Where(p => p.Key.StartsWith("file_")).Select(p => Encoding.UTF8.GetString(p.Value.Item2))).ToList();
					var suggestions = new JArray();
					foreach (var property in json["Properties"] ?? new JArray())
					{
						var match = texts.Select(t => Regex.Match(t, "^\\s*" + Regex.Escape((string)property["Name"]) + "\\s*:\\s*(.+?)\\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)).FirstOrDefault(m => m.Success);
						if (match == null)
							continue;
						var suggestion = (JObject)property.DeepClone();
						suggestion["TextData"] = match.Groups[1].Value;
						suggestion["Confidence"] = 1.0;
						suggestion["Reasoning"] = "The text says: " + match.Value.Trim();
						suggestions.Add(suggestion);
					}
					var reply = Completed(json, "extractions", $"{suggestions.Count} properties found.", string.Join(" ", texts));
					reply["Suggestions"] = suggestions;
					return Json(reply);
				}
				case "/rank":
				{
					var json = request.Json;
					var context = Words((string)json["Context"]);
					var ranked = new JArray((json["Properties"] ?? new JArray()).OrderByDescending(p => Words((string)p["Name"]).Count(context.Contains)));
					var reply = Completed(json, "Completion", string.Join(", ", ranked.Select(p => (string)p["Name"])), (string)json["Context"]);
					reply["Properties"] = ranked;
					return Json(reply);
				}
				case "/chat":
					return Json(Chat(request.Json));
				case "/feedback":
				case "/save-metadata-feedback":
				{
					var json = (JObject)request.Json;
					lock (Feedback)
						Feedback[(string)json["PromptHistoryId"]] = json;
					return StandInReply.Json(true);
				}
				case "/usage":
				{
					var now = DateTime.UtcNow;
					var periodStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
					string user = request.Query["userId"];
					return StandInReply.Json(new JObject
					{
						["subscriptionId"] = "stand-in",
						["currentInquiryCount"] = user == null ? inquiries : userInquiries.TryGetValue(user, out int count) ? count : 0,
						["maxInquiryCount"] = MaxInquiryCount,
						["subscriptionStartDate"] = started,
						["billingPeriodStartDate"] = periodStart,
						["nextBillingPeriodStartDate"] = periodStart.AddMonths(1)
					});
				}
				case "/valuelistindex/start":
				{
					lock (ValueListIndex)
					{
						int id = ++valueListOperations;
						ValueListIndex[id] = new List<string>();
						return new StandInReply(HttpStatusCode.OK, id.ToString(), "text/plain");
					}
				}
				case "/valuelistindex":
				{
					var json = request.Json;
					lock (ValueListIndex)
					{
						if (!ValueListIndex.TryGetValue((int)json["OperationId"], out var items))
							return StandInReply.Error(HttpStatusCode.NotFound, "No such operation.");
						items.AddRange((json["ValueListItems"] ?? new JArray()).Select(i => (string)i["Name"]));
					}
					return StandInReply.Json(new JObject { ["IndexTime"] = 0 });
				}
			}
			return StandInReply.Error(HttpStatusCode.NotFound, "Unknown operation " + request.Path);
		}

		/// <summary>
		/// A user message with tools on offer gets a call of the first tool with the message as its
		/// query; tool results get an answer quoting them; otherwise the message is answered plainly.
		/// </summary>
		private JObject Chat(JToken json)
		{
			var messages = (JArray)json["Messages"];
			var last = messages.Last;
			var tools = json["Tools"] as JArray;
			string content = (string)last["Content"];
			var reply = new JArray(messages);
			JObject answer;
			if (Role(last) == 1 && tools != null && tools.Count > 0)
			{
				answer = Completed(json, "response", null, content);
				reply.Add(new JObject
				{
					["Role"] = 2,
					["ToolCalls"] = new JArray(new JObject
					{
						["Id"] = Guid.NewGuid().ToString("N"),
						["Name"] = tools[0]["Name"],
						["ArgumentsJson"] = new JObject { ["query"] = content }.ToString(Newtonsoft.Json.Formatting.None)
					})
				});
			}
			else
			{
				var results = messages.Reverse().TakeWhile(m => Role(m) == 3).Select(m => (string)m["Content"]).Reverse().ToList();
				string text = results.Count > 0 ? "From the search: " + string.Join(" ", results) : "You wrote: " + content;
				answer = Completed(json, "response", text, content);
				reply.Add(new JObject { ["Role"] = 2, ["Content"] = text });
			}
			answer["Messages"] = reply;
			return answer;
		}

		private static int Role(JToken message)
		{
			var role = message["Role"];
			return role.Type == JTokenType.Integer ? (int)role : new[] { "system", "user", "assistant", "tool" }.ToList().IndexOf(((string)role).ToLowerInvariant());
		}

		private static JObject Error(string completionName, string message, int errorCode) => new JObject
		{
			[completionName] = message,
			["ErrorMessage"] = message,
			["ErrorCode"] = errorCode,
			["HttpStatusCode"] = 404
		};

		private static StandInReply Json(JObject value) => new StandInReply(HttpStatusCode.OK, value.ToString(Newtonsoft.Json.Formatting.None));
	}
}
