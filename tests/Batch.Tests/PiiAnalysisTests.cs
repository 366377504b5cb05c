using System.Linq;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Discovery.BatchProcessor.Scenarios;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using SolviVio.Configuration;
using Xunit;

namespace CyviRel.Tests.Batch
{
	/// <summary>
	/// The PII analysis scenario behind the licence check: the executable configuration that asks
	/// the information extractor application for the enabled kinds of evidence.
	/// </summary>
	public class PiiAnalysisTests
	{
		readonly Vault vault = HostVault.Create();

		int Property( string name, MFDataType type ) =>
			vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef { Name = name, DataType = type } } ).PropertyDef.ID;

		[Fact]
		public void TheExtractorIsAskedOnlyForTheEnabledEvidenceOfTheAllowedCountries()
		{
			var scenario = new PiiAnalysisScenarioConfiguration { IsSignificantBooleanPropertyId = new MFIdentifier( Property( "Has PII", MFDataType.MFDatatypeBoolean ) ) };
			// Bank account evidence is disabled, so its term is missing from the invoke items
			// checked below.
			scenario.BankAccountConfiguration.Enabled = false;
			// Country codes in either case come out lower-case in the entity ids: "FI" becomes
			// ".../fi" and "se" becomes ".../se".
			scenario.NinPersonConfiguration.AllowedCountryCodes.UnionWith( new[] { "FI", "se" } );
			scenario.CustomCategories.Add( new PiiAnalysisEvidenceCategory
			{
				EvidenceLabel = "MEMBER",
				PhraseRules = { new PiiAnalysisPhraseRule { PhraseString = @"M-\d{6}", TargetDocPart = CustomRuleType.AnalyzeObjectTitle } }
			} );

			var executable = PiiAnalysisExeConfigGenerator.CreateExecutableConfiguration( scenario, vault, null );

			var extractor = executable.ParametrizedAnalysisItem.AnalysisItem.Variables.Single( v => v.VariableName == "$Extractor" );
			var provider = JObject.Parse( (string)extractor.ProviderConfiguration )[ "customConfiguration" ];
			Assert.Equal( new[] { "Code/NationalIdentificationNumber", "Number/CreditCard" },
				provider[ "GrammarFileMappingGroups" ].Select( g => (string)g[ "TargetName" ] ).OrderBy( n => n ) );
			var nin = provider[ "GrammarFileMappingGroups" ].Single( g => (string)g[ "TargetName" ] == "Code/NationalIdentificationNumber" );
			Assert.Equal( new[] { "code/nin/builtin/fi", "code/nin/builtin/se" },
				nin[ "GrammarFileMappings" ].Where( m => (bool)m[ "Enabled" ] ).Select( m => (string)m[ "EntityID" ] ) );
			var mapping = provider[ "CustomMappings" ].Single();
			Assert.Equal( "MEMBER", (string)mapping[ "TargetName" ] );
			// The phrase is wrapped in a named group "value".
			Assert.Equal( @"(?<value>M-\d{6})", (string)mapping[ "FilenamePattern" ] );
			Assert.Null( mapping[ "DocumentContentPattern" ] );
			// The custom label is asked for alongside the built-in terms.
			Assert.Contains( "MEMBER", extractor.ProviderInvokeConfigurationItems.Select( r => r.TermName ) );
			Assert.DoesNotContain( "Number/Ibandn", extractor.ProviderInvokeConfigurationItems.Select( r => r.TermName ) );
		}

		[Fact]
		public void AScenarioWithoutCustomCategoriesAsksForTheBuiltInEvidence()
		{
			// A null CustomCategories is accepted; the built-in evidence is still requested.
			var scenario = new PiiAnalysisScenarioConfiguration { IsSignificantBooleanPropertyId = new MFIdentifier( Property( "Has PII", MFDataType.MFDatatypeBoolean ) ), CustomCategories = null };

			var executable = PiiAnalysisExeConfigGenerator.CreateExecutableConfiguration( scenario, vault, null );

			var extractor = executable.ParametrizedAnalysisItem.AnalysisItem.Variables.Single( v => v.VariableName == "$Extractor" );
			Assert.Contains( "Number/CreditCard", extractor.ProviderInvokeConfigurationItems.Select( r => r.TermName ) );
		}

		[Fact]
		public void TheScenarioNeedsATargetPropertyAndTheInformationExtractor()
		{
			var context = new HostApplicationContext( vault, CyviRel.Discovery.Application.AppGuid, "Discovery", null, System.IO.Path.GetTempPath() );
			var scenario = new PiiAnalysisScenarioConfiguration();
			// Without a target property, CreateExecutableConfiguration returns null, while
			// ValidateConfiguration throws.
			Assert.Null( PiiAnalysisExeConfigGenerator.CreateExecutableConfiguration( scenario, vault, null ) );
			Assert.Contains( "target property", Assert.Throws<System.ApplicationException>( () => PiiAnalysisExeConfigGenerator.ValidateConfiguration( scenario, context ) ).Message );

			// The host runs no information extractor application beside Discovery.
			scenario.IsSignificantBooleanPropertyId = new MFIdentifier( Property( "Has PII", MFDataType.MFDatatypeBoolean ) );
			// The target property is checked before the extractor, so the second message appears
			// only once the property is set.
			Assert.Contains( "Information Extractor is installed", Assert.Throws<System.ApplicationException>( () => PiiAnalysisExeConfigGenerator.ValidateConfiguration( scenario, context ) ).Message );
		}
	}
}
