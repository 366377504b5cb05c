using System.Collections.Generic;
using CyviRel.Extensibility.IntelligenceServices;
using MfOaBoolExpParser;
using OaBoolExpParser;
using Xunit;

namespace ConnectorLibs.Tests
{
	public class ConditionEndingInVariableTests
	{
		class NoFunctions : IContextualFunctionEvaluator
		{
			/// <summary>
			/// Every function counts as true. The expression below calls none.
			/// </summary>
			public bool EvaluateFunction(string functionName, List<LiteralSpecialOrMdsValue> arguments) => true;
		}

		[Theory]
		[InlineData("x", true)]
		[InlineData("y", false)]
		public void AConditionMayEndWithAVariable(string value, bool expected)
		{
			var a = new VariableAssignment("a");
			a.AddValue(new TextValueMetadataSuggestion("a", value, 0.9));
			var parser = new Parser();
			// Nothing follows the variable, and the result depends only on whether its value
			// equals "x".
			parser.Parse("\"x\" == $a");

			Assert.Equal(expected, parser.Evaluate(null, new List<VariableAssignment> { a }, new NoFunctions(), out _, out _));
		}
	}
}
