using MFilesAPI;
using System;
using System.Runtime.Serialization;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation is a MFPropertyDefID
    /// </summary>
    [Serializable()]
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    [DataContract()]
    public class MFPropertyDefAttribute
    : VaultElementReferenceAttribute
    {
        /// <summary>
        /// Data types that this property can have.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public MFDataType[] Datatypes;

        /// <summary>
        /// Value list.
        /// Can be either a Value list or an enumeration type of Value list.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public object ValueList
        {
            // Holds either a value list or an enumeration type standing for one, so it is typed as
            // object.
            get;
            set;
        }

        /// <summary>
        /// Object type - can be either Enumeration or Object Type
        /// </summary>
        /// <remarks>Used only when the element is of the type <see cref="MFilesAPI.MFDataType.Lookup"/>.</remarks>
        [DataMember(EmitDefaultValue = false)]
        public object ObjectType
        {
            // Only meaningful for lookup data types. Ignored otherwise.
            get;
            set;
        }

        /// <summary>
        /// Object type member - a member of the enumeration selected by the property value to select the object type.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ObjectTypeMember
        {
            // Name of the enumeration member that picks the object type, used when ObjectType is
            // an enumeration.
            get;
            set;
        }

        public MFPropertyDefAttribute()
            : base()
        {
            // References resolve through the PropertyDef member.
            RefMember = "PropertyDef";
            AttributeType = typeof(PropertyDef);
        }

        public override string ToString()
        {
            // Null Datatypes or ValueList yield empty slots, e.g. "MFPropertyDef(,)". For an
            // array, ToString gives the type name, not the listed data types.
            return "MFPropertyDef(" + Datatypes?.ToString() + "," + ValueList?.ToString() + ")";
        }
    }
}
