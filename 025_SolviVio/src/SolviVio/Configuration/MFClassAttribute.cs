/*
 * Attribute that marks a target as a class reference. The constructor sets RefMember to "Class"
 * and AttributeType to ObjectClass, and the data-contract fields carry an object type and the
 * associated property lists.
 */
using MFilesAPI;
using System;
using System.Runtime.Serialization;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation is a MFClassID
    /// </summary>
    [Serializable()]
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    [DataContract()]
    public class MFClassAttribute
    : VaultElementReferenceAttribute
    {
        /// <summary>
        /// EmitDefaultValue = false keeps these fields out of serialized output while they are
        /// null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public object ObjectType;

        [DataMember(EmitDefaultValue = false)]
        public object[] AssociatedProperties;

        [DataMember(EmitDefaultValue = false)]
        public object[] RequiredAssociatedProperties;

        public MFClassAttribute()
            : base()
        {
            RefMember = "Class";
            AttributeType = typeof(ObjectClass);
        }
    }
}
