using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors.PhraseMatch
{
    /// <summary>
    /// One phrase found in a text; EndIndex is one past the last character.
    /// </summary>
    public class PhraseStateMachineMatch
    {
        public string Id { get; set; }
        public string OutputText { get; set; }
        public double Weight { get; set; }
        public int StartIndex { get; set; }
        public int EndIndex { get; set; }
    }

    /// <summary>
    /// Finds many phrases in a text in one pass (a trie of the phrases with failure links).
    /// Phrases match case-sensitively and only as whole words.
    /// </summary>
    public class PhraseStateMachine
    {
        /// <summary>
        /// Trie node. Depth is the length of the phrase prefix that leads to it and is used to find
        /// where a match starts.
        /// </summary>
        private class State
        {
            public readonly Dictionary<char, State> Next = new Dictionary<char, State>();
            public State Failure;
            public readonly List<PhraseStateMachineMatch> Outputs = new List<PhraseStateMachineMatch>();
            public int Depth;
        }

        private readonly State root = new State();
        private bool bulkLoad;

        /// <summary>
        /// When true, FindMatches stops at the first match it adds.
        /// </summary>
        public bool ReturnAfterAddition { get; set; } = true;

        /// <summary>
        /// Defers the failure links until CalcFailureAfterBulkLoad is called.
        /// </summary>
        public void SetBulkLoad()
        {
            bulkLoad = true;
        }

        /// <summary>
        /// Adds a phrase; an empty output text means the matched text itself is the output.
        /// </summary>
        public void AddPhrase(string id, string phrase, string outputText, double weight)
        {
            // Null or empty phrases are ignored; the root never carries outputs.
            if (string.IsNullOrEmpty(phrase))
            {
                return;
            }

            var state = root;
            foreach (var c in phrase)
            {
                State next;
                if (!state.Next.TryGetValue(c, out next))
                {
                    next = new State { Depth = state.Depth + 1 };
                    state.Next.Add(c, next);
                }
                state = next;
            }
            // Adding the same phrase twice leaves two outputs on one node, and both are reported.
            state.Outputs.Add(new PhraseStateMachineMatch { Id = id, OutputText = outputText, Weight = weight });

            // Outside bulk mode every add rebuilds all failure links by walking the whole trie. In
            // bulk mode, CalcFailureAfterBulkLoad must run after the last add and before
            // FindMatches.
            if (!bulkLoad)
            {
                CalcFailureAfterBulkLoad();
            }
        }

        /// <summary>
        /// Breadth-first order guarantees a node's failure target, being shallower, already has its
        /// own link set.
        /// </summary>
        public void CalcFailureAfterBulkLoad()
        {
            var queue = new Queue<State>();
            root.Failure = root;
            foreach (var child in root.Next.Values)
            {
                child.Failure = root;
                queue.Enqueue(child);
            }

            while (queue.Count > 0)
            {
                var state = queue.Dequeue();
                foreach (var pair in state.Next)
                {
                    var failure = state.Failure;
                    State next;
                    while (failure != root && !failure.Next.ContainsKey(pair.Key))
                    {
                        failure = failure.Failure;
                    }
                    // For depth-1 nodes, failure is root and root.Next holds the node itself, so
                    // the self check sends their link to root instead of to themselves.
                    pair.Value.Failure = failure.Next.TryGetValue(pair.Key, out next) && next != pair.Value ? next : root;
                    queue.Enqueue(pair.Value);
                }
            }
        }

        public IList<T> FindMatches<T>(string text, Func<PhraseStateMachineMatch, T> createResult)
        {
            var results = new List<T>();
            var state = root;
            for (var i = 0; i < text.Length; i++)
            {
                State next;
                // On a mismatch, fall back along failure links. A character with no transition
                // from root leaves the machine at root.
                while (state != root && !state.Next.ContainsKey(text[i]))
                {
                    state = state.Failure;
                }
                state = state.Next.TryGetValue(text[i], out next) ? next : root;

                // Walks the failure chain so shorter phrases ending at the same character are also
                // reported. With phrases "New York" and "York" in "New York", both end at index 7.
                for (var output = state; output != root && output != null; output = output.Failure)
                {
                    // Example: a node of depth 4 reached at i = 7 gives start 4 and end 8.
                    var start = i - output.Depth + 1;
                    var end = i + 1;
                    // Any neighbour that is not a letter or digit counts as a word boundary,
                    // including punctuation.
                    var wholeWord = (start == 0 || !char.IsLetterOrDigit(text[start - 1]))
                        && (end == text.Length || !char.IsLetterOrDigit(text[end]));
                    if (!wholeWord)
                    {
                        // Skips this node's outputs but still tries the shorter suffixes further
                        // down the chain.
                        continue;
                    }

                    foreach (var phrase in output.Outputs)
                    {
                        results.Add(createResult(new PhraseStateMachineMatch
                        {
                            Id = phrase.Id,
                            OutputText = string.IsNullOrEmpty(phrase.OutputText) ? text.Substring(start, end - start) : phrase.OutputText,
                            Weight = phrase.Weight,
                            StartIndex = start,
                            EndIndex = end
                        }));

                        // With the default of true, at most one result is returned: the longest
                        // whole-word phrase at the earliest end position.
                        if (ReturnAfterAddition)
                        {
                            return results;
                        }
                    }
                }
            }

            return results;
        }
    }
}
