using System.Linq;
using System.Runtime.Serialization;
using SolviVio.Configuration;
using Xunit;

namespace Vaf.Tests.Configuration
{
	[DataContract]
	public class References
	{
		[DataMember]
		[MFPropertyDef]
		public MFIdentifier ByAlias { get; set; }

		[DataMember]
		[MFPropertyDef]
		public MFIdentifier ByGuid { get; set; }

		[DataMember]
		[MFObjType]
		public MFIdentifier TypeById { get; set; }

		[DataMember]
		[MFClass]
		public MFIdentifier Class { get; set; }

		[DataMember]
		[MFWorkflow]
		public MFIdentifier Workflow { get; set; }
	}

	[DataContract]
	public class StateReferences
	{
		[DataMember]
		[MFState( Workflow = "WF.Approval" )]
		public MFIdentifier State { get; set; }
	}

	public class MetadataValidationTests
	{
		[Fact]
		public void ReferencesByAliasGuidOrIdResolveAgainstTheVault()
		{
			var sample = new SampleVault();
			var references = new References
			{
				ByAlias = "PD.Client",
				ByGuid = sample.Customer.PropertyDef.GUID,
				TypeById = sample.Project.ObjectType.ID,
				Class = "CL.Contract",
				Workflow = "WF.Review"
			};
			var result = new ValidationResultForValidation();

			var valid = new MetadataStructureValidator().ValidateItem( sample.Vault, "Sample", references, result );

			Assert.True( valid );
			Assert.DoesNotContain( result.SearchResults.Details, d => d.Error );
			Assert.Equal( sample.Customer.PropertyDef.ID, references.ByAlias.ID );
			Assert.Equal( sample.Customer.PropertyDef.ID, references.ByGuid.ID );
			Assert.Single( new System.Collections.Generic.HashSet<MFIdentifier> { references.ByAlias, references.ByGuid } );
			Assert.Equal( sample.Contract.ID, references.Class.ID );
			Assert.Equal( sample.Review.Workflow.ID, references.Workflow.ID );
		}

		[Fact]
		public void UnknownReferencesAreReportedAsFindings()
		{
			var sample = new SampleVault();
			var references = new References
			{
				ByAlias = "PD.Nowhere",
				ByGuid = sample.Customer.PropertyDef.GUID,
				TypeById = 4242,
				Class = "CL.Contract",
				Workflow = "WF.Review"
			};
			var result = new ValidationResultForValidation();

			var valid = new MetadataStructureValidator().ValidateItem( sample.Vault, "Sample", references, result );

			Assert.False( valid );
			var errors = result.SearchResults.Details.Where( d => d.Error ).ToList();
			Assert.Contains( errors, d => d.Reference.Contains( "PD.Nowhere" ) && d.Missing );
			Assert.Contains( errors, d => d.Reference.Contains( "4242" ) );
			Assert.Equal( 2, errors.Count );
		}

		[Fact]
		public void AnAliasSharedByTwoItemsIsReported()
		{
			var sample = new SampleVault();
			sample.Vault.PropertyDefOperations.AddPropertyDefAdmin( new MFilesAPI.PropertyDefAdmin
			{
				PropertyDef = new MFilesAPI.PropertyDef { Name = "Client" },
				SemanticAliases = new MFilesAPI.SemanticAliases { Value = "PD.Client" }
			} );
			var result = new ValidationResultForValidation();

			var valid = new MetadataStructureValidator().ValidateItem( sample.Vault, "Sample", new References { ByAlias = "PD.Client" }, result );

			Assert.False( valid );
			Assert.Contains( result.SearchResults.Details, d => d.Error && d.Message.Contains( "PD.Client" ) );
		}

		[Fact]
		public void AStateMustBelongToItsWorkflow()
		{
			var sample = new SampleVault();

			var own = new ValidationResultForValidation();
			var ok = new MetadataStructureValidator().ValidateItem( sample.Vault, "Sample", new StateReferences { State = "WFS.Approved" }, own );
			Assert.True( ok, string.Join( "|", own.SearchResults.Details.Select( d => d.Type + ":" + d.Reference + ":" + d.Message + ":" + d.Error ) ) );
			Assert.DoesNotContain( own.SearchResults.Details, d => d.Error );

			var other = new ValidationResultForValidation();
			Assert.False( new MetadataStructureValidator().ValidateItem( sample.Vault, "Sample", new StateReferences { State = "WFS.Closed" }, other ) );
			Assert.Contains( other.SearchResults.Details, d => d.Error && d.Reference.Contains( "WFS.Closed" ) );
		}
	}
}
