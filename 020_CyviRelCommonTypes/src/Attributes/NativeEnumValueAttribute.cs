using System;

namespace CyviRel.Common.Types.Attributes
{
    /// <summary>
    /// Specifies the native enum value for this field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NativeEnumValueAttribute : Attribute
    {
        /// <summary>
        /// Takes a uint, so native values above int.MaxValue can be given without a cast; Name
        /// stays null with this overload.
        /// </summary>
        public NativeEnumValueAttribute(uint value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Delegates to the value-only overload first, then sets Name, so both properties are
        /// always set here.
        /// </summary>
        public NativeEnumValueAttribute(string name, uint value)
            : this(value)
        {
            this.Name = name;
        }

        public bool IsFullName { get; set; }

        /// <summary>
        /// The native name of the enum value.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The enum value.
        /// </summary>
        public uint Value { get; set; }
    }
}
