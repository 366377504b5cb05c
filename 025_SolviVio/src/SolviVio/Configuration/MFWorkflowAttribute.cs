/*
 * Attribute that marks a target as a workflow reference, carrying an optional list of states that
 * is serialized only when it is non-null.
 */
using System;
using System.Runtime.Serialization;
using MFilesAPI;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation is a MFWorkflowID
    /// </summary>
    [Serializable()]
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    [DataContract()]
    public class MFWorkflowAttribute
    : VaultElementReferenceAttribute
    {
        [DataMember(EmitDefaultValue = false)]
        public object[] States
        {
            get;
            set;
        }

        public MFWorkflowAttribute()
            : base()
        {
            // Both RefMember and AttributeType point at Workflow, so the member name and the vault
            // type match.
            RefMember = "Workflow";
            AttributeType = typeof(Workflow);
        }
    }
}
