// Stands in for the learning part of the cloud classifier and predictor: a multinomial naive Bayes
// text model trained from labelled samples and measured (precision, recall, F-measure, confusion
// counts) on the samples it is given for control.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BackendServers.Classifier
{
	public class TextModel
	{
		private readonly Dictionary<string, Dictionary<string, int>> wordCounts = new Dictionary<string, Dictionary<string, int>>();
		private readonly Dictionary<string, int> documentCounts = new Dictionary<string, int>();
		private readonly HashSet<string> vocabulary = new HashSet<string>();

		public TextModel(IEnumerable<Tuple<string, string>> samples)
		{
			foreach (var sample in samples)
			{
				documentCounts[sample.Item1] = documentCounts.TryGetValue(sample.Item1, out int n) ? n + 1 : 1;
				if (!wordCounts.TryGetValue(sample.Item1, out var counts))
					wordCounts[sample.Item1] = counts = new Dictionary<string, int>();
				foreach (var word in Words(sample.Item2))
				{
					counts[word] = counts.TryGetValue(word, out int c) ? c + 1 : 1;
					vocabulary.Add(word);
				}
			}
		}

		public IEnumerable<string> Labels => documentCounts.Keys;

		public int DocumentCount(string label) => documentCounts.TryGetValue(label, out int n) ? n : 0;

		public static IEnumerable<string> Words(string text) =>
			Regex.Matches(text ?? string.Empty, @"\w+").Cast<Match>().Select(m => m.Value.ToLowerInvariant());

		/// <summary>
		/// The labels with their probabilities for the text, most likely first.
		/// </summary>
		public List<Tuple<string, double>> Classify(string text)
		{
			int total = documentCounts.Values.Sum();
			var words = Words(text).ToList();
			var scores = documentCounts.Keys.ToDictionary(label => label, label =>
			{
				var counts = wordCounts[label];
				int labelWords = counts.Values.Sum();
				double score = Math.Log((double)documentCounts[label] / total);
				foreach (var word in words)
					score += Math.Log((counts.TryGetValue(word, out int c) ? c + 1.0 : 1.0) / (labelWords + vocabulary.Count));
				return score;
			});
			double max = scores.Values.Max();
			double sum = scores.Values.Sum(s => Math.Exp(s - max));
			return scores.Select(s => Tuple.Create(s.Key, Math.Exp(s.Value - max) / sum)).OrderByDescending(s => s.Item2).ToList();
		}

		/// <summary>
		/// Per label: true positives, false positives, true negatives, false negatives on the samples.
		/// </summary>
		public Dictionary<string, int[]> Measure(IEnumerable<Tuple<string, string>> samples)
		{
			var confusion = Labels.ToDictionary(l => l, l => new int[4]);
			foreach (var sample in samples)
			{
				string predicted = Classify(sample.Item2).First().Item1;
				foreach (var label in confusion.Keys)
				{
					bool actual = label == sample.Item1, guessed = label == predicted;
					confusion[label][actual && guessed ? 0 : !actual && guessed ? 1 : !actual ? 2 : 3]++;
				}
			}
			return confusion;
		}

		public static double Precision(int[] c) => c[0] + c[1] == 0 ? 0 : (double)c[0] / (c[0] + c[1]);

		public static double Recall(int[] c) => c[0] + c[3] == 0 ? 0 : (double)c[0] / (c[0] + c[3]);

		public static double FMeasure(int[] c)
		{
			double p = Precision(c), r = Recall(c);
			return p + r == 0 ? 0 : 2 * p * r / (p + r);
		}
	}
}
