// Stands in for the cloud semantic-search index with the fuller OData filters the AI assistant
// sends: "field eq value", "search.in(field, 'a,b', ',')", "field/any(x: search.in(x, 'a,b', ','))",
// not(...), and/or and parentheses. The documents are searched by the semantic index stand-in
// unfiltered; the filter is then applied here to what the documents hold, and the hits paged again.
// The settings list the paths of nested metadata fields too ("metadata/t/p0"), as the index names them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BackendServers.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackendServers.SemanticIndex
{
	public class FilteredSemanticIndexServer : SemanticIndexServer
	{
		public FilteredSemanticIndexServer(string apiKey) : base(apiKey)
		{
		}

		/// <summary>The filters the queries came with, in order.</summary>
		public List<string> Filters { get; } = new List<string>();

		private readonly Dictionary<string, HashSet<string>> nestedFields = new Dictionary<string, HashSet<string>>();

		/// <summary>Hands a document to an index, noting the paths of its nested fields.</summary>
		public new void AddDocument(string index, JObject document)
		{
			lock (nestedFields)
			{
				if (!nestedFields.TryGetValue(index, out var fields))
					nestedFields[index] = fields = new HashSet<string>();
				foreach (var value in document.Properties().Where(p => p.Value is JObject).SelectMany(p => ((JObject)p.Value).Descendants().OfType<JProperty>()))
					if (!(value.Value is JObject))
						fields.Add(value.Path.Replace('.', '/'));
			}
			base.AddDocument(index, document);
		}

		protected override async Task<StandInReply> HandleAsync(StandInRequest request)
		{
			if (request.Path.EndsWith("/settings"))
			{
				var settings = await base.HandleAsync(request);
				var listed = JObject.Parse(settings.Body);
				lock (nestedFields)
					if (nestedFields.TryGetValue(request.Path.Trim('/').Split('/')[0], out var fields))
						listed["Fields"] = new JArray(((JArray)listed["Fields"]).Select(f => (string)f).Concat(fields).OrderBy(f => f));
				return StandInReply.Json(listed);
			}
			if (!request.Path.EndsWith("/documents/query"))
				return await base.HandleAsync(request);
			var json = (JObject)request.Json;
			string filter = (string)json["Filter"];
			lock (Filters)
				Filters.Add(filter);
			int skip = (int?)json["Skip"] ?? 0, size = (int?)json["Size"] ?? 10;
			json["Filter"] = null;
			json["Skip"] = 0;
			json["Size"] = int.MaxValue;
			var unfiltered = new StandInRequest { Method = request.Method, Path = request.Path, Query = request.Query, ContentType = request.ContentType, Body = Encoding.UTF8.GetBytes(json.ToString()) };
			var reply = await base.HandleAsync(unfiltered);
			var body = JObject.Parse(reply.Body);
			var hits = ((JArray)body["Responses"]).Cast<JObject>()
				.Where(d => string.IsNullOrWhiteSpace(filter) || new Filter(filter, d).Evaluate()).ToList();
			body["HitCount"] = hits.Count;
			body["Responses"] = new JArray(hits.Skip(skip).Take(size).Select((h, i) => { h["Rank"] = i + 1; return h; }));
			return StandInReply.Json(body);
		}

		/// <summary>A recursive-descent reading of the filter against one document.</summary>
		private class Filter
		{
			private readonly string text;
			private readonly JObject document;
			private int position;

			public Filter(string text, JObject document)
			{
				this.text = text;
				this.document = document;
			}

			public bool Evaluate()
			{
				bool result = Or();
				if (position < text.Length)
					throw new ArgumentException("Unsupported filter: " + text.Substring(position));
				return result;
			}

			private bool Or()
			{
				bool result = And();
				while (Word("or"))
					result = And() | result;
				return result;
			}

			private bool And()
			{
				bool result = Term();
				while (Word("and"))
					result = Term() & result;
				return result;
			}

			private bool Term()
			{
				Skip();
				if (Symbol("("))
				{
					bool inner = Or();
					Expect(")");
					return inner;
				}
				if (Word("not"))
				{
					Expect("(");
					bool inner = Or();
					Expect(")");
					return !inner;
				}
				if (Word("search.in"))
				{
					Expect("(");
					var values = Values(Field());
					Expect(",");
					var set = SearchInSet();
					return values.Any(v => set.Contains(v, StringComparer.OrdinalIgnoreCase));
				}
				var field = Field();
				if (Symbol("/any("))
				{
					var variable = Identifier();
					Expect(":");
					Word("search.in");
					Expect("(");
					if (Identifier() != variable)
						throw new ArgumentException("Unsupported filter: " + text);
					Expect(",");
					var set = SearchInSet();
					Expect(")");
					return Values(field).Any(v => set.Contains(v, StringComparer.OrdinalIgnoreCase));
				}
				if (!Word("eq"))
					throw new ArgumentException("Unsupported filter: " + text.Substring(position));
				var value = Literal();
				return Values(field).Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
			}

			private List<string> SearchInSet()
			{
				var list = Literal();
				Expect(",");
				var delimiter = Literal();
				Expect(")");
				return list.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToList();
			}

			private IEnumerable<string> Values(string field)
			{
				var token = document.SelectToken(field.Replace('/', '.'));
				if (token == null)
					return Enumerable.Empty<string>();
				return token is JArray array ? array.Select(v => (string)v) : new[] { (string)token };
			}

			private string Field()
			{
				Skip();
				var match = Regex.Match(text.Substring(position), @"^[\w]+(/(?!any\()[\w]+)*");
				position += match.Length;
				return match.Value;
			}

			private string Identifier()
			{
				Skip();
				var match = Regex.Match(text.Substring(position), @"^\w+");
				position += match.Length;
				return match.Value;
			}

			private string Literal()
			{
				Skip();
				var match = Regex.Match(text.Substring(position), @"^('(?:[^']|'')*'|[-\w.]+)");
				if (!match.Success)
					throw new ArgumentException("Unsupported filter: " + text.Substring(position));
				position += match.Length;
				var value = match.Value;
				return value.StartsWith("'") ? value.Substring(1, value.Length - 2).Replace("''", "'") : value;
			}

			private void Skip()
			{
				while (position < text.Length && char.IsWhiteSpace(text[position]))
					position++;
			}

			private bool Symbol(string symbol)
			{
				Skip();
				if (string.CompareOrdinal(text, position, symbol, 0, symbol.Length) != 0)
					return false;
				position += symbol.Length;
				return true;
			}

			private bool Word(string word)
			{
				Skip();
				if (string.Compare(text, position, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0
					|| (position + word.Length < text.Length && (char.IsLetterOrDigit(text[position + word.Length]) || text[position + word.Length] == '_')))
					return false;
				position += word.Length;
				return true;
			}

			private void Expect(string symbol)
			{
				if (!Symbol(symbol))
					throw new ArgumentException($"Unsupported filter, '{symbol}' expected: " + text.Substring(Math.Min(position, text.Length)));
			}
		}
	}
}
