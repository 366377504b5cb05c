// Stand-in for the Ganss.Text AhoCorasick package (classes AhoCorasick and WordMatch): a working
// Aho-Corasick multi-pattern search (trie with failure links) with the members its callers use.
using System.Collections.Generic;

namespace Ganss.Text
{
	/// <summary>
	/// One occurrence of a pattern in a searched text.
	/// </summary>
	public struct WordMatch
	{
		/// <summary>Start index of the match in the searched text.</summary>
		public int Index { get; set; }

		/// <summary>The matched word.</summary>
		public string Word { get; set; }
	}

	/// <summary>
	/// Finds all occurrences of a set of patterns in a text in one pass.
	/// </summary>
	public class AhoCorasick
	{
		class Node
		{
			public readonly Dictionary<char, Node> Next = new Dictionary<char, Node>();
			public Node Fail;
			public readonly List<string> Words = new List<string>();
		}

		readonly Node root = new Node();

		public AhoCorasick(IEnumerable<string> words)
		{
			foreach (var word in words)
				Add(word);
			BuildFail();
		}

		public AhoCorasick(params string[] words) : this((IEnumerable<string>)words)
		{
		}

		void Add(string word)
		{
			if (string.IsNullOrEmpty(word))
				return;
			var node = root;
			foreach (var c in word)
			{
				if (!node.Next.TryGetValue(c, out var next))
					node.Next[c] = next = new Node();
				node = next;
			}
			if (!node.Words.Contains(word))
				node.Words.Add(word);
		}

		void BuildFail()
		{
			var queue = new Queue<Node>();
			root.Fail = root;
			foreach (var child in root.Next.Values)
			{
				child.Fail = root;
				queue.Enqueue(child);
			}
			while (queue.Count > 0)
			{
				var node = queue.Dequeue();
				foreach (var pair in node.Next)
				{
					var fail = node.Fail;
					while (fail != root && !fail.Next.ContainsKey(pair.Key))
						fail = fail.Fail;
					pair.Value.Fail = fail.Next.TryGetValue(pair.Key, out var target) && target != pair.Value ? target : root;
					pair.Value.Words.AddRange(pair.Value.Fail.Words);
					queue.Enqueue(pair.Value);
				}
			}
		}

		/// <summary>
		/// Returns every occurrence of every pattern in <paramref name="text"/>, overlapping ones included,
		/// in the order their ends are reached.
		/// </summary>
		public IEnumerable<WordMatch> Search(string text)
		{
			var node = root;
			for (var i = 0; i < text.Length; i++)
			{
				var c = text[i];
				while (node != root && !node.Next.ContainsKey(c))
					node = node.Fail;
				if (node.Next.TryGetValue(c, out var next))
					node = next;
				foreach (var word in node.Words)
					yield return new WordMatch { Index = i - word.Length + 1, Word = word };
			}
		}
	}
}
