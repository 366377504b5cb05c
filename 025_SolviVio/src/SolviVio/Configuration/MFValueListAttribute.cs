/*
 * Attribute that marks a target as a value list reference, with serializable Items and an
 * AllowObjTypes flag.
 */
using System;
using System.Runtime.Serialization;
using MFilesAPI;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation is a MFValueListID
    /// </summary>
    [Serializable()]
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    [DataContract()]
    public class MFValueListAttribute
    : VaultElementReferenceAttribute
    {
        [DataMember(EmitDefaultValue = false)]
        public object[] Items
        {
            get;
            set;
        }

        /// <summary>
        /// Because EmitDefaultValue is false, a false value is left out of serialized output.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool AllowObjTypes
        {
            get;
            set;
        }

        public MFValueListAttribute()
            : base()
        {
            RefMember = "ValueList";
            // AttributeType is ObjType, the same type the object type attribute uses, while
            // RefMember names "ValueList".
            AttributeType = typeof(ObjType);
        }
    }
}
