/*
 * Holds serializable, admin-editable settings for triggering a workflow: the workflow, the target
 * state and an enable mode. The attributes set the editor labels, the value-list pickers and
 * admin-only changes.
 */
using SolviVio.Configuration;
using System;
using System.Runtime.Serialization;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
    [Serializable]
    [DataContract]
    public class TriggerWorkflow
    {
        /// <summary>
        /// Both pickers allow an empty value, but the editor still marks the field as required.
        /// </summary>
        [DataMember( IsRequired = false )]
        [JsonConfEditor(Label = "Workflow", IsRequired = true, HelpText = "")]
        [Security( ChangeBy = SecurityAttribute.UserLevel.Admin )]
        [MFValueListItem( ValueList = MFilesAPI.MFBuiltInValueList.MFBuiltInValueListWorkflows, AllowEmpty = true )]
        public MFIdentifier WorkflowList { get; set; } = new MFIdentifier();

        [DataMember( Name = "workflowState", IsRequired = false )]
        [MFValueListItem( ValueList = MFilesAPI.MFBuiltInValueList.MFBuiltInValueListStates, AllowEmpty = true )]
        [JsonConfEditor(Label = "Workflow State", IsRequired = true, HelpText = "")]
        [Security( ChangeBy = SecurityAttribute.UserLevel.Admin )]
        public MFIdentifier WorkflowState { get; set; } = new MFIdentifier();

        /// <summary>
        /// The initializer and the editor default both use Enabled, so new and unset entries behave
        /// alike.
        /// </summary>
        [DataMember(Name = "workflowTrigger", IsRequired = false, Order = 60)]
        [JsonConfEditor(Label = "Trigger Workflow", DefaultValue = EnableSetting.Enabled, HelpText = "")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public EnableSetting WorkflowTrigger { get; set; } = EnableSetting.Enabled;

        public enum EnableSetting
        {
            /// <summary>
            /// The numbers are set explicitly, so reordering the members does not change the stored
            /// values.
            /// </summary>
            [JsonConfEditor(Label = "Disabled")]
            Disabled = 0,
            [JsonConfEditor(Label = "Enabled")]
            Enabled = 1,
            [JsonConfEditor(Label = "Forced Enabled")]
            Forced = 2
        }
    }
}
