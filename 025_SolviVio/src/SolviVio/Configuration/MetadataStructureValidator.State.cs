using System;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
	public partial class MetadataStructureValidator
	{
		/// <summary>
		/// Handles [MFState]-specific validation where parent is the parent object of property being validated and reference is a real value from either file or reflection.
		/// </summary>
		protected virtual bool IsValid( MFilesAPI.Vault vault,
										IConfiguration configuration,
										MFStateAttribute attribute,
										object reference,
										object parent,
										ValidationResultBase validationResult )
		{
			MFIdentifier workflow = null;

			Type parentType = parent as Type;
			if ( parentType == null && parent != null )
				parentType = parent.GetType( );

			// An explicit workflow wins over the parent type's MFWorkflow attributes.
			if ( ( attribute.Workflow != null ) && ( attribute.Workflow.ToString( ).Length > 0 ) )
			{
				workflow = attribute.Workflow as MFIdentifier ??
					new MFIdentifier().Set( attribute.Workflow ).Resolve( vault, typeof( MFilesAPI.Workflow ) );

				if ( false == workflow.Resolved )
				{
					validationResult.WorkflowMissing( configuration, workflow, attribute.Required, attribute.Validate );
					// continue with incorrect identifier
				}
			}
			else if ( parent != null )
			{
				foreach ( MFWorkflowAttribute wfdef in parentType.GetCustomAttributes( typeof( MFWorkflowAttribute ), true ) )
				{
					workflow = GetIdentifier( vault, parent, wfdef );
				}
			}

			// If reference is empty, use default values
			MFIdentifier state = GetIdentifier( vault, reference, attribute );

			if ( state.Empty )
			{
				if ( attribute.AllowEmpty )
					return true;

				string paramName = TextResources.Unknown;
				if ( parent != null )
					paramName = parentType.FullName;

				validationResult.EmptyValue( configuration,
				                             MFilesAPI.MFMetadataStructureItem.MFMetadataStructureItemState,
				                             state,
				                             workflow,
				                             attribute.Required,
				                             attribute.Validate,
				                             paramName );

				return !attribute.Required;
			}

			if ( !state.Resolved )
			{
				validationResult.StateMissing( configuration, state, workflow, attribute.Required, attribute.Validate );
				return !attribute.Required;
			}

			// With no (resolved) workflow the state is accepted as found.
			if ( workflow == null || !workflow.Resolved )
			{
				validationResult.StateFound( configuration, state, workflow, attribute.Required, attribute.Validate );
				return true;
			}

			// The state must be one of the workflow's states.
			var workflowAdmin = vault.WorkflowOperations.GetWorkflowAdmin( workflow.ID );
			foreach ( MFilesAPI.StateAdmin loopState in workflowAdmin.States )
			{
				if ( loopState.ID == state.ID )
				{
					validationResult.StateFound( configuration, state, workflow, attribute.Required, attribute.Validate );
					return true;
				}
			}

			validationResult.StateNotIn( configuration, state, workflow, attribute.Required, attribute.Validate );
			return !attribute.Required;
		}
	}
}
