using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CyviRel.Common.Types.Attributes
{
    /// <summary>
    /// Specifies the native type name for this object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
    public class NativeTypeAttribute : Attribute
    {
        /// <summary>
        /// Specify the native type name for this managed type.
        /// </summary>
        /// <param name="name">The name of the native type.</param>
        public NativeTypeAttribute(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Creates a <see cref="NativeTypeAttribute"/> suitable for primitive types.
        /// </summary>
        /// <param name="name">The name of the primitive type.</param>
        /// <returns>The attribute.</returns>
        private static NativeTypeAttribute Primitive(string name)
        {
            return new NativeTypeAttribute(name)
            {
                IsPrimitive = true
            };
        }

        /// <summary>
        /// Dictionary of built-in primitive types (which we don't have the ability to "tag" with our attribute).
        /// </summary>
        private static readonly Dictionary<Type, NativeTypeAttribute> BuiltInAttributes = new Dictionary<Type, NativeTypeAttribute>
        {
            [typeof(int)] = Primitive("LONG"),
            [typeof(long)] = Primitive("LARGE_INTEGER")
        };

        /// <summary>
        /// The name of the native type.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// If specified, prefix the type with the simple type prefix.
        /// </summary>
        public string Prefix { get; set; } = null;

        /// <summary>
        /// If specified, prefix the array type (see <see cref="ArrayItemsName"/>) with this.
        /// </summary>
        public string ArrayPrefix { get; set; } = null;

        /// <summary>
        /// Specifies that the native type for mentioned property can be assigned from managed type (like an enum or primitive type).
        /// </summary>
        public bool CanAssignDirectly => this.IsEnum || this.IsPrimitive;

        /// <summary>
        /// Gets the <see cref="NativeTypeAttribute"/> for the given type - either an assigned one, or one of our built-in primitives.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> to find an attribute for.</param>
        /// <returns>Matching <see cref="NativeTypeAttribute"/>.</returns>
        public static NativeTypeAttribute GetForType(Type type)
        {
            // An attribute on the type itself wins over the built-in table, even for int or long.
            var r = type.GetCustomAttribute<NativeTypeAttribute>();
            if (null == r)
            {
                // Try the built-in primitive ones, which we don't have the ability to "tag" with our attribute.
                BuiltInAttributes.TryGetValue(type, out r);
            }
            // Throws instead of returning null, so callers never need a null check; any type other
            // than int or long needs the attribute.
            if (null == r)
            {
                // The message names the managed type, so the failing type can be found without a
                // debugger.
                throw new InvalidOperationException($"\"{nameof(NativeTypeAttribute)}\" attribute was not specified for the type: \"{type.ToString()}\".");
            }
            return r;
        }
        /// <summary>
        /// Only set by the Primitive factory or an initializer; CanAssignDirectly reads it together
        /// with IsEnum.
        /// </summary>
        public bool IsPrimitive { get; set; }
        public bool IsEnum { get; set; }
        public bool CustomSerializer { get; set; }

        /// <summary>
        /// The node within which wrapping happens for array type generation.
        /// </summary>
        public string BaseTypeMember { get; set; }
        /// <summary>
        /// Name of the items within an array (see <see cref="BaseTypeMember"/>).
        /// </summary>
        public string ArrayItemsName { get; set; }
        public string ArrayAttachMethod { get; set; }
    }
}
