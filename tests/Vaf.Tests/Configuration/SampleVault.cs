using MFilesAPI;

namespace Vaf.Tests.Configuration
{
	/// <summary>A stand-in vault with the small structure the configuration tests refer to.</summary>
	internal class SampleVault
	{
		/// <summary>
		/// The properties are filled as the constructor adds each item, so each one holds the admin
		/// object the vault returned.
		/// </summary>
		public Vault Vault { get; } = new Vault();
		public PropertyDefAdmin Customer { get; }
		public ObjTypeAdmin Project { get; }
		public ObjectClassAdmin Contract { get; }
		public WorkflowAdmin Approval { get; }
		public WorkflowAdmin Review { get; }

		public SampleVault()
		{
			this.Project = this.Vault.ObjectTypeOperations.AddObjectTypeAdmin( new ObjTypeAdmin
			{
				ObjectType = new ObjType { NameSingular = "Project", NamePlural = "Projects", RealObjectType = true },
				SemanticAliases = new SemanticAliases { Value = "OT.Project" }
			} );
			// One alias value carries two aliases, so the property definition resolves by either
			// "PD.Customer" or "PD.Client".
			this.Customer = this.Vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin
			{
				PropertyDef = new PropertyDef { Name = "Customer", DataType = MFDataType.MFDatatypeText },
				SemanticAliases = new SemanticAliases { Value = "PD.Customer; PD.Client" }
			} );
			this.Contract = this.Vault.ClassOperations.AddObjectClassAdmin( new ObjectClassAdmin
			{
				Name = "Contract",
				SemanticAliases = new SemanticAliases { Value = "CL.Contract" }
			} );
			this.Approval = this.Vault.WorkflowOperations.AddWorkflowAdmin( Workflow( "Approval", "WF.Approval", "WFS.Draft", "WFS.Approved", "WFT.Approve" ) );
			this.Review = this.Vault.WorkflowOperations.AddWorkflowAdmin( Workflow( "Review", "WF.Review", "WFS.Open", "WFS.Closed", "WFT.Close" ) );
		}

		/// <summary>
		/// Builds a workflow with two states, each named and aliased by its own alias. The
		/// transition is left for AddTransition, because the states have no IDs until the workflow
		/// is added to the vault.
		/// </summary>
		private static WorkflowAdmin Workflow( string name, string alias, string from, string to, string transition )
		{
			var w = new WorkflowAdmin { Workflow = new MFilesAPI.Workflow { Name = name }, SemanticAliases = new SemanticAliases { Value = alias } };
			w.States.Add( -1, new StateAdmin { Name = from, SemanticAliases = new SemanticAliases { Value = from } } );
			w.States.Add( -1, new StateAdmin { Name = to, SemanticAliases = new SemanticAliases { Value = to } } );
			return w;
		}

		/// <summary>Adds the transition between the workflow's two states, once the states have IDs.</summary>
		public StateTransition AddTransition( WorkflowAdmin workflow, string alias )
		{
			// The states collection is 1-based, so items 1 and 2 are the "from" and "to" states
			// added by Workflow. The ID is offset by the workflow's ID to keep transitions of
			// different workflows apart; workflow 3 gives transition 503.
			var t = new StateTransition { Name = alias, FromState = workflow.States[ 1 ].ID, ToState = workflow.States[ 2 ].ID, ID = 500 + workflow.Workflow.ID, SemanticAliases = new SemanticAliases { Value = alias } };
			workflow.StateTransitions.Add( -1, t );
			return t;
		}
	}
}
