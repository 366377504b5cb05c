using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.IntelligenceServices;
using MfOaBoolExpParser;
using OaBoolExpParser;
using Xunit;

namespace ConnectorLibs.Tests
{
	public class ConditionParserTests
	{
		/// <summary>
		/// Function evaluator as the object analyzer supplies it: MatchesLiteral tests a text
		/// value for a literal; every call is recorded.
		/// </summary>
		class RecordingFunctions : IContextualFunctionEvaluator
		{
			/// <summary>
			/// Name and arguments in call order, so a test can find each call.
			/// </summary>
			public readonly List<Tuple<string, List<LiteralSpecialOrMdsValue>>> Calls = new List<Tuple<string, List<LiteralSpecialOrMdsValue>>>();

			public bool EvaluateFunction(string functionName, List<LiteralSpecialOrMdsValue> arguments)
			{
				Calls.Add(Tuple.Create(functionName, arguments));
				if (functionName == "MatchesLiteral")
					return ((TextValueMetadataSuggestion)arguments[0].MetadataSuggestionValue).DisplayValue.Contains(arguments[1].StringLiteralValue);
				return true;
			}
		}

		static VariableAssignment Text(string name, params string[] values)
		{
			var assignment = new VariableAssignment(name);
			foreach (var value in values)
				assignment.AddValue(new TextValueMetadataSuggestion(name, value, 0.9));
			return assignment;
		}

		static VariableAssignment Dates(string name, params DateTime[] values)
		{
			var assignment = new VariableAssignment(name);
			foreach (var value in values)
				assignment.AddValue(new DateValueMetadataSuggestion(name, (ushort)value.Year, (ushort)value.Month, (ushort)value.Day, 0.9));
			return assignment;
		}

		static bool Evaluate(string expression, List<VariableAssignment> assignments, out List<VariableValueList> satisfying, out List<VariableValueList> remaining, IContextualFunctionEvaluator functions = null)
		{
			var parser = new Parser();
			parser.Parse(expression);
			return parser.Evaluate(null, assignments, functions ?? new RecordingFunctions(), out satisfying, out remaining);
		}

		static string ValueOf(VariableValueList combination, string name)
		{
			// Dates are formatted without zero padding, so they match the expected strings.
			var value = combination.FindAssingmentByName(name).ValueOrNull;
			return value is DateValueMetadataSuggestion d ? $"{d.Year}-{d.Month}-{d.Day}" : ((TextValueMetadataSuggestion)value).DisplayValue;
		}

		[Fact]
		public void ConditionWithFunctionComparisonsAndVariablesSplitsTheCombinations()
		{
			var assignments = new List<VariableAssignment>
			{
				Text("Title", "Service agreement"),
				Dates("Date", new DateTime(2016, 5, 1), new DateTime(2018, 2, 3)),
				Text("Class", "Memo"),
			};

			// Title matches and Class is never "Agreement", so only the Date value decides. Class
			// has one value, so it appears in every combination.
			var result = Evaluate("( MatchesLiteral($Title,\"agreement\") && $Date > \"2017-1-21\" ) || $Class == \"Agreement\"", assignments, out var satisfying, out var remaining);

			Assert.True(result);
			Assert.Equal(new[] { "2018-2-3" }, satisfying.Select(c => ValueOf(c, "Date")));
			Assert.Equal(new[] { "2016-5-1" }, remaining.Select(c => ValueOf(c, "Date")));
			Assert.All(satisfying.Concat(remaining), c => Assert.Equal("Memo", ValueOf(c, "Class")));
		}

		/// <summary>
		/// Cases three and four show that &amp;&amp; binds tighter than ||. Case six compares two
		/// variables as text. Case eight shows \" and \\ escapes inside a literal.
		/// </summary>
		[Theory]
		[InlineData("!($a == \"x\") && $b == \"y\"", "z", "y", true)]
		[InlineData("!$a == \"x\" || $b == \"y\"", "x", "n", false)]
		[InlineData("$a == \"x\" || $a == \"z\" && $b == \"n\"", "x", "y", true)]
		[InlineData("($a == \"x\" || $a == \"z\") && $b == \"n\"", "x", "y", false)]
		[InlineData("$a != \"x\"", "x", "y", false)]
		[InlineData("($a < $b)", "abc", "abd", true)]
		[InlineData("$a >= \"abd\"", "abd", "y", true)]
		[InlineData("$a == \"say \\\"hi\\\" \\\\ now\"", "say \"hi\" \\ now", "y", true)]
		public void LogicalOperatorsBracketsAndComparisons(string expression, string a, string b, bool expected)
		{
			Assert.Equal(expected, Evaluate(expression, new List<VariableAssignment> { Text("a", a), Text("b", b) }, out _, out _));
		}

		[Fact]
		public void NumbersAndDatesCompareByValueNotAsText()
		{
			var count = new VariableAssignment("count");
			count.AddValue(new IntValueMetadataSuggestion("count", 10, 1));
			var amount = new VariableAssignment("amount");
			amount.AddValue(new DoubleValueMetadataSuggestion("amount", 99.5, 1));

			// Compared as numbers, 10 > 9 holds, although "10" sorts before "9" as text.
			Assert.True(Evaluate("$count > \"9\" && $amount <= \"100.25\"", new List<VariableAssignment> { count, amount }, out _, out _));
			// As text, the value's one-digit month would sort after the literal's two-digit month.
			// As dates it is earlier.
			Assert.True(Evaluate("$d < \"2017-10-2\"", new List<VariableAssignment> { Dates("d", new DateTime(2017, 9, 30)) }, out _, out _));
			// A non-numeric literal against a numeric variable is an error, not false.
			Assert.Throws<MfObjectAnalyzerParserException>(() => Evaluate("$count > \"many\"", new List<VariableAssignment> { count }, out _, out _));
		}

		[Fact]
		public void FunctionsGetLiteralValueAndContextualArguments()
		{
			var functions = new RecordingFunctions();
			// The contextual variable carries no value. It is passed to functions only as a
			// reference.
			var assignments = new List<VariableAssignment> { Text("t", "text"), new VariableAssignment("ctx", VariableType.ContextualFunctionRefVariable) };

			// One function gets variables, one gets a literal, and one gets no arguments. The
			// recorder answers true to all.
			Assert.True(Evaluate("AppearsIn($t,$ctx) && Lang(\"en\") && Ready()", assignments, out _, out _, functions));

			var appearsIn = functions.Calls.Single(c => c.Item1 == "AppearsIn").Item2;
			Assert.Equal(LiteralSpecialOrMdsValueType.MetadataSuggestion, appearsIn[0].Type);
			Assert.Equal("text", ((TextValueMetadataSuggestion)appearsIn[0].MetadataSuggestionValue).DisplayValue);
			Assert.Equal(LiteralSpecialOrMdsValueType.ContextualVariable, appearsIn[1].Type);
			var lang = functions.Calls.Single(c => c.Item1 == "Lang").Item2.Single();
			Assert.Equal(LiteralSpecialOrMdsValueType.StringLiteral, lang.Type);
			Assert.Equal("en", lang.StringLiteralValue);
			Assert.Empty(functions.Calls.Single(c => c.Item1 == "Ready").Item2);

			// A contextual variable has no value, so it satisfies no comparison.
			Assert.False(Evaluate("$ctx == \"x\" || $ctx != \"x\"", assignments, out _, out _));
		}

		[Fact]
		public void VariablesOutsideTheExpressionAreAddedToTheResults()
		{
			var parser = new Parser();
			parser.Parse("$a == \"x\"");
			// Two values of a and two of other give 2 × 2 = 4 combinations. Other is not in the
			// expression, yet it still varies across them.
			var assignments = new List<VariableAssignment> { Text("a", "x", "y"), Text("other", "1", "2") };

			Assert.True(parser.Evaluate(null, assignments, new RecordingFunctions(), out var satisfying, out var remaining));
			Assert.Equal(2, satisfying.Count);
			Assert.Equal(2, remaining.Count);
			Assert.All(satisfying, c => Assert.Equal("x", ValueOf(c, "a")));
			Assert.Equal(new[] { "1", "2" }, satisfying.Select(c => ValueOf(c, "other")));

			var second = new Parser();
			second.Parse("$a == \"x\"");
			// Without computing them, the satisfying combinations come back as null rather than an
			// empty list.
			second.Evaluate(null, assignments, new RecordingFunctions(), out var none, out _, computeSatisfyingCombinations: false);
			Assert.Null(none);
		}

		[Theory]
		[InlineData("$a == \"x")]
		[InlineData("$a == \"x\\n\"")]
		[InlineData("$a = \"1.5\" + \"2\"")]
		[InlineData("($a == \"x\"")]
		[InlineData("$a == \"x\" && ")]
		[InlineData("$a == \"x\" $a == \"y\"")]
		[InlineData("$a")]
		public void MalformedExpressionsAreRejected(string expression)
		{
			Assert.Throws<MfObjectAnalyzerParserException>(() => Evaluate(expression, new List<VariableAssignment> { Text("a", "x") }, out _, out _));
		}

		[Fact]
		public void ParseOnceAndUniqueAssignmentNames()
		{
			var parser = new Parser();
			parser.Parse("$a == \"x\"");
			// A parser takes only one Parse call.
			Assert.Throws<MfObjectAnalyzerParserException>(() => parser.Parse("$a == \"y\""));
			// Duplicate assignment names fail at evaluation, not when the list is built.
			Assert.Throws<MfObjectAnalyzerParserException>(() => parser.Evaluate(null, new List<VariableAssignment> { Text("a", "x"), Text("a", "y") }, new RecordingFunctions(), out _, out _));
			Assert.Throws<MfObjectAnalyzerParserException>(() => new VariableAssignment("bad name"));
			// A contextual variable takes no values.
			Assert.Throws<MfObjectAnalyzerParserException>(() => new VariableAssignment("c", VariableType.ContextualFunctionRefVariable).AddValue(new TextValueMetadataSuggestion("c", "v", 1)));
		}
	}
}
