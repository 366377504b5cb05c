using System;

namespace CyviRel.Common.Types.Attributes
{
    /// <summary>
    /// Specifies the native name for this field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NativeMemberAttribute : Attribute
    {
        /// <summary>
        /// Name of the native member to generate.
        /// This will be the name of the field and its <see cref="NativeTypeAttribute"/>.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Prefix of the native member to generate.
        /// If specified, the prefix will be prepended to the <see cref="NativeTypeAttribute"/>.
        /// </summary>
        public string Prefix { get; set; } = null;

        /// <summary>
        /// The name of the field to map the setter to.
        /// This may also include function properties, e.g., when assigning the length of an array at the <see cref="Name"/> to the native field "NbrValues",
        /// <c>"NbrValues{count()}"</c> may be used (and in this example, no assignment to the <see cref="Name"/> should be generated).
        /// "count" is the defacto function on arrays.
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// Type, SetterName and GetterName are only carried as data here; nothing in this attribute
        /// checks or fills them.
        /// </summary>
        public string Type { get; set; }

        public string SetterName { get; set; }

        public string GetterName { get; set; }

        public string ArrayItemsNameOverride { get; set; }
        /// <summary>
        /// Defaults to CheckForNulls, the zero member, when not set.
        /// </summary>
        public NullHandling StringNullHanding { get; set; }
        /// <summary>
        /// Is the member a pointer or a byte value?
        /// </summary>
        public bool IsPointer { get; set; }
        /// <summary>
        /// IsUtc and Ignore default to false, so a member is mapped unless Ignore is set
        /// explicitly.
        /// </summary>
        public bool IsUtc { get; set; }
        public bool Ignore { get; set; }
    }

    /// <summary>
    /// CheckForNulls is zero, so it is the default for any unset NullHandling property.
    /// </summary>
    public enum NullHandling
    {
        CheckForNulls,
        NotNullable
    }
}
