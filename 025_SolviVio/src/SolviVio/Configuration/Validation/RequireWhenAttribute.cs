using System.Collections.Generic;
using System;

namespace SolviVio.Configuration.Validation
{
#if OLD_CONDITIONAL_REQUIREMENT // Older copy of IConditionalRequirement; the build uses Validation/IConditionalRequirement.cs (callers need JsPath, IsRequired).
    /// <summary>
    /// Represents a condition that must be met for the field in question to be required.
    /// </summary>
    public interface IConditionalRequirement
    {
        /// <summary>
        /// Returns whether the field is required or not.
        /// </summary>
        /// <param name="option">The option that describes our configuration.</param>
        bool IsSet(object option);
    }
#endif

    /// <summary>
    /// An attribute that can be used to define whether a given field is actually optional when some other conditions are met.
    /// </summary>
    public class RequireWhenAttribute : System.Attribute
    {
        /// <see cref="ConditionTypes" />
        public System.Type[] ConditionTypes { get; private set; }

        /// <see cref="HideWhenNotRequired" />
        public bool HideWhenNotRequired { get; private set; }

        /// <summary>
        /// Requires that all types in <paramref name="conditionTypes"/> must be satisfied before the field in question is required.
        /// </summary>
        /// <param name="conditionTypes">The types of requirements that control whether this field is required or not.</param>
        public RequireWhenAttribute(params System.Type[] conditionTypes)
            : this(false, conditionTypes)
        { }

        /// <summary>
        /// Requires that all types in <paramref name="conditionTypes"/> must be satisfied before the field in question is required.
        /// </summary>
        /// <param name="hideWhenNotRequired">Whether to hide the field when it is not required</param>
        /// <param name="conditionTypes">The types of requirements that control whether this field is required or not.</param>
        public RequireWhenAttribute(bool hideWhenNotRequired, params System.Type[] conditionTypes)
        {
            this.HideWhenNotRequired = hideWhenNotRequired;
            ConditionTypes = conditionTypes;
        }

        /// <summary>
        /// Returns an enumeration of all conditions required for the current field to be required.
        /// </summary>
        public IEnumerable<IConditionalRequirement> GetConditions()
        {
            // A new condition is created for every enumeration, so each type needs a parameterless
            // constructor and must implement IConditionalRequirement or the cast throws.
            foreach (var conditionType in ConditionTypes)
                yield return (IConditionalRequirement)System.Activator.CreateInstance(conditionType);
        }
    }
}
