using SolviVio.Configuration.AdminConfigurations;
using System;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using SolviVio.Configuration.JsonEditor.ResourceHandling;

namespace SolviVio.Configuration.JsonEditor
{
	/// <summary>
	/// Extracts enum options while considering editor attributes.
	/// </summary>
	public class EnumOptionGenerator
	{
		/// <summary>
		/// Gets the <see cref="EnumOption"/> for the enum <paramref name="enumName"/>.
		/// </summary>
		/// <param name="enumName">The name specific to an enum of type <paramref name="enumType"/>.</param>
		/// <param name="enumType">The <see cref="Type"/> of the enum.</param>
		/// <param name="resources"><see cref="ResourceManager"/> for extracting localized strings.</param>
		/// <param name="configurationRequestContext">Optional configuration request context.</param>
		/// <returns>Returns the enum option based on the <paramref name="enumName"/>.</returns>
		public virtual EnumOption GetEnumOption(string enumName, Type enumType, ResourceManager resources = null, IConfigurationRequestContext configurationRequestContext = null)
		{
			// Throws if enumName is not a member of enumType, since index 0 of an empty array is
			// out of range.
			var member = enumType.GetMember(enumName)[0];
			var configAttr = member.GetCustomAttribute<JsonConfEditorAttribute>();
			// The cast to int assumes an underlying type that unboxes as int; other underlying
			// types throw here.
			int enumVal = (int)Enum.Parse(enumType, enumName);
			var displayLabel = enumName;

			// Adjust the label.
			if (null != configAttr && !string.IsNullOrEmpty(configAttr.Label))
			{
				// A label that resolves to empty text falls back to the enum name below.
				displayLabel = ResourceMarker.ResolveText(configAttr.Label, configAttr.ResourceIdPrefix, resources);
			}
			if (string.IsNullOrEmpty(displayLabel))
				displayLabel = enumName;

			// Get the help text.
			string helpText = null;
			// The resource ID takes precedence over plain HelpText, but only when a
			// ResourceManager was supplied.
			if (null != configAttr && !string.IsNullOrEmpty(configAttr.HelpTextResourceId) && resources != null)
				helpText = resources.GetString(configAttr.HelpTextResourceId);
			else if (null != configAttr && !string.IsNullOrEmpty(configAttr.HelpText))
				helpText = ResourceMarker.ResolveText(configAttr.HelpText, configAttr.ResourceIdPrefix, resources);

			// Get the hidden state.
			var hidden = false;

			if (configAttr != null && configAttr.Hidden)
				hidden = true;

			// Does the member control attribute of the enum prevent it from being generated?
			{
				// Only the first control attribute is checked; further ones are ignored.
				var attr = member.GetCustomAttributes().FirstOrDefault(a => a is ISchemaMemberControlAttribute) as ISchemaMemberControlAttribute;
				// A denied member is still returned, only marked hidden, so numbering and option
				// count stay complete.
				if (attr != null && false == attr.CanGenerateMember(member, configurationRequestContext))
					hidden = true;
			}

			// Return the resulting object.
			return new EnumOption
			{
				Type = enumType.FullName,
				Number = enumVal,
				Value = enumName,
				Label = displayLabel,
				Hidden = hidden,
				HelpText = helpText
			};
		}

		/// <summary>
		/// Gets the <see cref="EnumOption"/>s for the <paramref name="enumType"/>..
		/// </summary>
		/// <param name="enumType">The <see cref="Type"/> of the enum.</param>
		/// <param name="resources"><see cref="ResourceManager"/> for extracting localized strings.</param>
		/// <param name="configurationRequestContext">Optional configuration request context.</param>
		/// <returns>Returns the enum options based on the <paramref name="enumType"/>.</returns>
		public virtual EnumOption[] GetEnumOptions(Type enumType, ResourceManager resources = null, IConfigurationRequestContext configurationRequestContext = null)
		{
			// Options keep the order Enum.GetNames returns, which is ordered by value, not by
			// declaration.
			var names = Enum.GetNames(enumType);
			var toReturn = new EnumOption[names.Length];
			for (int i = 0; i < names.Length; i++)
				toReturn[i] = this.GetEnumOption(names[i], enumType, resources, configurationRequestContext);

			return toReturn;
		}
	}
}
