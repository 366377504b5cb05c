using SolviVio.Configuration.Logging.NLog.Resources;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Logging.Targets
{
	/// <summary>
	/// Contains the configuration for a database target parameter.
	/// </summary>
	[DataContract]
	[UsesNLogResourceManager]
	public class DatabaseTargetParameter
	{
		/// <summary>
		/// Gets or sets the parameter name.
		/// </summary>
		[DataMember]
		[JsonConfEditor(
			Label = "$$NLog_Targets_DatabaseTarget_Parameters_Name_Label",
			HelpText = "$$NLog_Targets_DatabaseTarget_Parameters_Name_HelpText",
			IsRequired = true
		)]
		public string Name { get; set; }
		
		/// <summary>
		/// Gets or sets the parameter layout.
		/// </summary>
		[DataMember]
		[JsonConfEditor(
			Label = "$$NLog_Targets_DatabaseTarget_Parameters_Layout_Label",
			HelpText = "$$NLog_Targets_DatabaseTarget_Parameters_Layout_HelpText\n\n$$NLog_LayoutRenderers_HelpText",
			IsRequired = true
		)]
		public string Layout { get; set; }
		
		/// <summary>
		/// Gets or sets whether or not null values are allowed.
		/// </summary>
		[DataMember]
		[JsonConfEditor(
			Label = "$$NLog_Targets_DatabaseTarget_Parameters_AllowDbNull_Label",
			HelpText = "$$NLog_Targets_DatabaseTarget_Parameters_AllowDbNull_HelpText",
			DefaultValue = true
		)]
		public bool AllowDbNull { get; set; } = true;

		/// <summary>
		/// Advanced configuration
		/// </summary>
		[DataMember(Order = 1003)]
		[JsonConfEditor(Label = "$$CyviRel_VaultApplications_Logging_Advanced_Label",
			HelpText = "$$CyviRel_VaultApplications_Logging_Advanced_HelpText"
		)]
		public DatabaseTargetParameterAdvancedConfiguration Advanced { get; set; } = new DatabaseTargetParameterAdvancedConfiguration();

		/// <summary>
		/// Converts the configuration to database parameter info.
		/// </summary>
		/// <returns>Returns the database parameter info.</returns>
		public DatabaseParameterInfo ToDatabaseParameterInfo()
		{
			// An empty or whitespace culture gives a null Culture, leaving formatting to NLog's
			// default. An unknown culture name throws here, which validation reports only as a
			// warning.
			return new DatabaseParameterInfo()
			{
				Name = this.Name,
				Layout = this.Layout,
				Culture = String.IsNullOrWhiteSpace(this.Advanced.Culture) ? null : CultureInfo.CreateSpecificCulture(this.Advanced.Culture),
				AllowDbNull = this.AllowDbNull
			};
		}

		/// <summary>
		/// Gets the validation findings for this configuration.
		/// </summary>
		/// <returns>Returns an enumerator that return validation findings.</returns>
		public virtual IEnumerable<ValidationFinding> GetValidationFindings()
		{
			// Advanced is assumed non-null; it is created by default, but serialised data that
			// sets it to null would throw here.
			if (!String.IsNullOrWhiteSpace(this.Advanced.Culture))
			{
				// The finding is held in a variable because C# does not allow yield return inside
				// a try that has a catch clause.
				ValidationFinding invalidCultureFinding = null;
				try
				{
					// The result is discarded; only whether the name resolves to a specific
					// culture matters.
					CultureInfo.CreateSpecificCulture(this.Advanced.Culture);
				}
				catch
				{
					invalidCultureFinding = new ValidationFinding(ValidationFindingType.Warning,
						this.GetType().FullName + ".Culture",
						String.Format(Findings.Culture_MustExist, this.Advanced.Culture)
					);
				}

				if (null != invalidCultureFinding)
					yield return invalidCultureFinding;
			}
		}
	}
}
