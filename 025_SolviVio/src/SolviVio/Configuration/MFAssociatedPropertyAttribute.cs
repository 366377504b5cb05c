/*
 * Extends the property definition attribute with a Class reference and a required-value state, and
 * can be applied more than once to the same target.
 */
using MFilesAPI;
using SolviVio.Configuration.Resources;
using SolviVio.Configuration;

namespace SolviVio.Configuration
{
    [System.AttributeUsage(System.AttributeTargets.All,
    AllowMultiple = true)
    ]
    public class MFAssociatedPropertyAttribute : MFPropertyDefAttribute
    {
        /// <summary>
        /// Left unset, this is RequiredState.Yes, because that is the enum's first and default
        /// member.
        /// </summary>
        public MFAssociatedPropertyAttribute.RequiredState ValueRequired;

        public object Class
        {
            get;
            set;
        }

        /// <summary>
        /// The base constructor sets RefMember to "PropertyDef" and AttributeType to PropertyDef.
        /// </summary>
        public MFAssociatedPropertyAttribute()
            : base()
        {
        }

        public override string ToString()
        {
            return "MFAssociatedProperty()";
        }

        public enum RequiredState
        {
            Yes, No, Any
        }
    }
}
