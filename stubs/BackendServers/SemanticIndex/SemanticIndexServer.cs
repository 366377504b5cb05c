// Stands in for the cloud semantic-search index (/{index}/documents/query, /{index}/settings,
// /{index}/status): documents handed to it wait for "embedding" until EmbedPending runs, and the
// queries search the embedded documents of an index by the words they share with the query
// (full text: words found; vector: cosine of word counts; hybrid: both), filtered by OData
// "field eq value" terms joined with "and", paged with size and skip.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BackendServers.Http;

namespace BackendServers.SemanticIndex
{
	public class SemanticIndexServer : StandInHttpServer
	{
		private readonly Dictionary<string, List<JObject>> indexes = new Dictionary<string, List<JObject>>();
		private readonly Dictionary<string, List<Tuple<DateTimeOffset, JObject>>> waiting = new Dictionary<string, List<Tuple<DateTimeOffset, JObject>>>();

		public SemanticIndexServer(string apiKey) : base(apiKey)
		{
		}

		/// <summary>
		/// Hands a document (Id, Title, Content and the metadata fields) to an index; it is searchable
		/// once embedded.
		/// </summary>
		public void AddDocument(string index, JObject document)
		{
			lock (indexes)
			{
				if (!waiting.TryGetValue(index, out var queue))
					waiting[index] = queue = new List<Tuple<DateTimeOffset, JObject>>();
				queue.Add(Tuple.Create(DateTimeOffset.UtcNow, document));
			}
		}

		/// <summary>
		/// Embeds the documents waiting in every index.
		/// </summary>
		public void EmbedPending()
		{
			lock (indexes)
			{
				foreach (var queue in waiting)
				{
					if (!indexes.TryGetValue(queue.Key, out var documents))
						indexes[queue.Key] = documents = new List<JObject>();
					documents.AddRange(queue.Value.Select(d => d.Item2));
					queue.Value.Clear();
				}
			}
		}

		private static Dictionary<string, int> Words(string text)
		{
			return Regex.Matches(text ?? string.Empty, @"\w+").Cast<Match>().Select(m => m.Value.ToLowerInvariant())
				.GroupBy(w => w).ToDictionary(g => g.Key, g => g.Count());
		}

		private static bool Matches(JObject document, string filter)
		{
			if (string.IsNullOrWhiteSpace(filter))
				return true;
			foreach (var term in Regex.Split(filter, @"\s+and\s+", RegexOptions.IgnoreCase))
			{
				var comparison = Regex.Match(term.Trim().Trim('(', ')'), @"^(\w+)\s+eq\s+('(?:[^']|'')*'|[-\w.]+)$");
				if (!comparison.Success)
					throw new ArgumentException("Unsupported filter: " + term);
				string value = comparison.Groups[2].Value;
				value = value.StartsWith("'") ? value.Substring(1, value.Length - 2).Replace("''", "'") : value;
				if (!string.Equals((string)document[comparison.Groups[1].Value], value, StringComparison.OrdinalIgnoreCase))
					return false;
			}
			return true;
		}

		private static double Score(Dictionary<string, int> query, Dictionary<string, int> text, int mode)
		{
			double fullText = query.Keys.Count(text.ContainsKey) / (double)Math.Max(1, query.Count);
			double dot = query.Sum(q => text.TryGetValue(q.Key, out int n) ? q.Value * n : 0);
			double vector = dot == 0 ? 0 : dot / Math.Sqrt(query.Values.Sum(v => v * v) * (double)text.Values.Sum(v => v * v));
			return mode == 1 ? vector : mode == 2 ? fullText : (vector + fullText) / 2;
		}

		protected override Task<StandInReply> HandleAsync(StandInRequest request)
		{
			var path = request.Path.Trim('/').Split('/');
			string index = path[0];
			List<JObject> documents;
			lock (indexes)
				documents = indexes.TryGetValue(index, out var list) ? list.ToList() : new List<JObject>();
			switch (string.Join("/", path.Skip(1)))
			{
				case "documents/query":
				{
					var watch = Stopwatch.StartNew();
					var json = request.Json;
					var query = Words((string)json["Query"]);
					int mode = (int?)json["Mode"] ?? 0;
					var hits = documents.Where(d => Matches(d, (string)json["Filter"]))
						.Select(d => Tuple.Create(d, Score(query, Words((string)d["Title"] + " " + (string)d["Content"]), mode)))
						.Where(h => h.Item2 > 0).OrderByDescending(h => h.Item2).ToList();
					var page = hits.Skip((int?)json["Skip"] ?? 0).Take((int?)json["Size"] ?? 10).Select((h, i) =>
					{
						var result = new JObject(h.Item1.Properties().Where(p => p.Name != "Content"));
						result["Confidence"] = h.Item2;
						result["ResultScore"] = h.Item2;
						result["Rank"] = i + 1;
						result["Snippet"] = Snippet((string)h.Item1["Content"], query);
						return result;
					});
					return Task.FromResult(StandInReply.Json(new JObject
					{
						["HitCount"] = hits.Count,
						["SearchTime"] = watch.ElapsedMilliseconds,
						["Responses"] = new JArray(page)
					}));
				}
				case "settings":
					return Task.FromResult(StandInReply.Json(new JObject
					{
						["IndexName"] = index,
						["Fields"] = new JArray(documents.SelectMany(d => d.Properties().Select(p => p.Name)).Distinct().OrderBy(n => n))
					}));
				case "status":
				{
					lock (indexes)
					{
						var queue = waiting.TryGetValue(index, out var q) ? q : new List<Tuple<DateTimeOffset, JObject>>();
						return Task.FromResult(StandInReply.Json(new JObject
						{
							["WaitingTotal"] = queue.Count,
							["OldestTimestamp"] = queue.Count == 0 ? null : (JToken)queue.Min(d => d.Item1)
						}));
					}
				}
			}
			return Task.FromResult(StandInReply.Error(HttpStatusCode.NotFound, "Unknown operation " + request.Path));
		}

		private static string Snippet(string content, Dictionary<string, int> query)
		{
			var sentences = Regex.Split(content ?? string.Empty, @"(?<=[.!?])\s+");
			return sentences.OrderByDescending(s => Words(s).Keys.Count(query.ContainsKey)).FirstOrDefault();
		}
	}
}
