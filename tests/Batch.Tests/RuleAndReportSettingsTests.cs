using System.Linq;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.BatchProcessor.ObjectAnalyzer.Instructions;
using CyviRel.Extensibility.Framework.Terminologies;
using SolviVio.Configuration;
using Xunit;

namespace CyviRel.Tests.Batch
{
	/// <summary>
	/// The vocabulary a rule set offers for mapping, and whether a changed report setting counts as
	/// a change of the configuration.
	/// </summary>
	public class RuleAndReportSettingsTests
	{
		[Fact]
		public void TermsSuggestedOnlyInTheElseBranchEnterTheVocabulary()
		{
			var condition = new ConditionStatement( "$a == \"x\"", new SuggestMetadataAction( "Found", null ), new SuggestMetadataAction( "Missing", null ) );
			var thesaurus = new SimpleThesaurus();

			condition.PopulateThesaurusAsync( null, thesaurus ).Wait();

			var terms = thesaurus.AllTermRelations.SelectMany( r => new[] { r.Item1.QualifiedName, r.Item3.QualifiedName } ).ToList();
			Assert.Contains( terms, t => t.EndsWith( "Found" ) );
			Assert.Contains( terms, t => t.EndsWith( "Missing" ) );
		}

		[Fact]
		public void AChangeOfOnlyTheHidePiiOrTheAccessListIsAChange()
		{
			ReportCriteria Report( bool hidePii, int acl ) => new ReportCriteria { HidePii = hidePii, NamedAclData = new MFIdentifier( acl ) };

			Assert.True( Report( false, 1 ).IsEquivalent( Report( false, 1 ) ) );
			Assert.False( Report( false, 1 ).IsEquivalent( Report( true, 1 ) ) );
			Assert.False( Report( false, 1 ).IsEquivalent( Report( false, 2 ) ) );
		}

		[Fact]
		public void InputParametersKeepTheirConfiguredValues()
		{
			Parameter Param( string name, VariableValue value ) => new Parameter { VariableName = name, VariableValue = value };
			var parameters = new System.Collections.Generic.List<Parameter>
			{
				Param( "$count", new VariableValue { Type = MfVariableOrDataType.StaticIntegerValue, FixedIntegerValue = 3 } ),
				Param( "$rate", new VariableValue { Type = MfVariableOrDataType.StaticRealValue, FixedRealValue = 2.5 } ),
				Param( "$copy", new VariableValue { Type = MfVariableOrDataType.ValuesOfExistingVariable, SettingReferenceValue = "$rate" } ),
			};

			var values = VariableHelper.ParseParameters( parameters, out var messages );

			Assert.Equal( "", messages );
			Assert.Equal( 3, ( (IntValueMetadataSuggestion)values.FindAssingmentByName( "count" ).ValueOrNull ).IntegerValue );
			Assert.Equal( 2.5, ( (DoubleValueMetadataSuggestion)values.FindAssingmentByName( "rate" ).ValueOrNull ).DoubleValue );
			Assert.Equal( 2.5, ( (DoubleValueMetadataSuggestion)values.FindAssingmentByName( "copy" ).ValueOrNull ).DoubleValue );
		}
	}
}
