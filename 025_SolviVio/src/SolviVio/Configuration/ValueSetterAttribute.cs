using System;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Configuration
{
	/// <summary>
	/// Defines how a property value should be set.
	/// </summary>
	public class ValueSetterAttribute
		: MFPropertyDefReferenceAttribute
	{
		/// <summary>
		/// The setting modes to allow (don't specify any to allow all modes, including <see cref="TypedValueSettingMode.SetToNULL"/>).
		/// </summary>
		public TypedValueSettingMode[] AllowedModes { get; set; }

		/// <summary>
		/// The propertyDef reference member to load to determine the datatype of the property (if it differs from
		/// the datatype to which the property is being set).
		/// </summary>
		public string PropertyDefReferencePath { get; set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		public ValueSetterAttribute()
			: base()
		{
			// By default only static values and clearing to null are allowed; setting the list to
			// null or empty allows all modes.
			this.AllowedModes = new TypedValueSettingMode[] {
				TypedValueSettingMode.Static,
				TypedValueSettingMode.SetToNULL
				};
		}

		/// <summary>
		/// Do we have valid options to return?
		/// </summary>
		/// <returns>True if we do have.</returns>
		public override bool HasOptions()
		{
			// When neither the base nor the mode list supplies options, a reference path alone is
			// enough to report options.
			if (!base.HasOptions() && (this.AllowedModes == null || this.AllowedModes.Length == 0))
			{
				return !string.IsNullOrWhiteSpace(this.PropertyDefReferencePath);
			}
			return true;
		}

		/// <summary>
		/// Gets the options for the object so that they can be used by the Admin Configuration mode.
		/// </summary>
		/// <returns>Object containing options.</returns>
		public override object GetOptions()
		{
            // The base result is extended dynamically, so it must be an object that accepts new
            // members.
            dynamic result = base.GetOptions();

            if (this.AllowedModes != null && this.AllowedModes.Length > 0)
            {
                result.allowedModes = this.AllowedModes;
            }

            if (false == string.IsNullOrWhiteSpace(this.PropertyDefReferencePath))
            {
                result.propertyDefReferencePath = this.PropertyDefReferencePath;
            }

			return result;
		}
	}
}
