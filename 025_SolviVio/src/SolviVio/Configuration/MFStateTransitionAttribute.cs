using System;
using System.Runtime.Serialization;
using MFilesAPI;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation is a MFStateTransitionID
    /// </summary>
    [Serializable()]
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    [DataContract()]
    public class MFStateTransitionAttribute
    : VaultElementReferenceAttribute
    {
        /// <summary>
        /// The Workflow which the state is associated with
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public object Workflow { get; set; }

        /// <summary>
        /// State the transition must start from.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public object FromState { get; set; }

        /// <summary>
        /// State the transition must lead to.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public object ToState { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public MFStateTransitionAttribute()
            : base()
        {
            // RefMember is left as the base class sets it.
            AttributeType = typeof(StateTransition);
        }
        public override string ToString()
        {
            // Workflow, FromState and ToState are printed through their own ToString.
            // Null ones print as empty.
            return "MFStateTransition(" + Workflow + ", " + FromState + ", " + ToState + ")";
        }
    }
}
