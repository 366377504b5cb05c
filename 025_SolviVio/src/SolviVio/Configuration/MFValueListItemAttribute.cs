/*
 * Attribute that marks a target as a value list item reference; ValueList names the list, and
 * AttributeType is ValueListItem.
 */
using System;
using System.Runtime.Serialization;
using MFilesAPI;
using SolviVio.Configuration.Resources;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Specifies that an Enum implementation is a MFValueListItemID
    /// </summary>
    [Serializable()]
    [AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    [DataContract()]
    public class MFValueListItemAttribute
    : VaultElementReferenceAttribute
    {
        /// <summary>
        /// Null when unset, and then left out of serialized output.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public object ValueList
        {
            get;
            set;
        }

        /// <summary>
        /// RefMember is not set here, so it keeps whatever value the base constructor leaves.
        /// </summary>
        public MFValueListItemAttribute()
            : base()
        {
            AttributeType = typeof(ValueListItem);
        }
    }
}
