/*
 * Declares an internal marker attribute with no members, usable on assemblies, modules, types,
 * delegates and methods and not inherited by derived types.
 */
namespace Microsoft.CodeAnalysis
{
  using System;
  using System.Diagnostics.CodeAnalysis;

  [AttributeUsage(
    AttributeTargets.Assembly |
      AttributeTargets.Module |
      AttributeTargets.Class |
      AttributeTargets.Struct |
      AttributeTargets.Enum |
      AttributeTargets.Interface |
      AttributeTargets.Delegate |
      AttributeTargets.Method,
    Inherited = false)]
  internal sealed class EmbeddedAttribute : Attribute
  {
  }
}
