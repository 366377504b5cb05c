using System;
using System.Runtime.Serialization;
using MFilesAPI;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation is a MFStateID
    /// </summary>
    [Serializable()]
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    [DataContract()]
    public class MFStateAttribute
    : VaultElementReferenceAttribute
    {
        /// <summary>
        /// The Workflow which the state is associated with
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public object Workflow
        {
            // Workflow the state must belong to, as a value or an enumeration.
            get;
            set;
        }

        public MFStateAttribute()
            : base()
        {
            // RefMember is left as the base class sets it.
            AttributeType = typeof(State);
        }
        public override string ToString()
        {
            // A null Workflow yields "MFState()".
            return "MFState(" + Workflow?.ToString() + ")";
        }
    }
}
