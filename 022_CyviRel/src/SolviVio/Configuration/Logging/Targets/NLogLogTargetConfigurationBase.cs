using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using SolviVio.Configuration.Logging.Configuration;
using SolviVio.Configuration.Logging.NLog.Resources;
using SolviVio.Configuration.Logging.Targets;

namespace SolviVio.Configuration.Logging.Targets
{
	/// <summary>
	/// A base class for authoring log target configuration based upon NLog
	/// </summary>
	[DataContract]
	[UsesNLogResourceManager]
	public abstract class NLogLogTargetConfigurationBase
		: LogTargetConfigurationBase
	{
		/// <summary>
		/// Creates new
		/// </summary>
		public NLogLogTargetConfigurationBase()
		{
			Advanced = new AdvancedConfiguration();
		}

		/// <summary>
		/// Default for the Advanced.Layout editor and property. Inside this verbatim string \t and
		/// \r\n stay as two-character escapes, so the layout has to go through
		/// UnescapeNewLinesAndTabs before NLog gets real tabs and line breaks.
		/// </summary>
		internal const string DefaultLayout = @"${longdate}\t(v${application-version})\t${logger}\t${log-context}\t${level}:\t${message}${onexception:${newline}${exception:format=ToString:innerformat=ToString:separator=\r\n}}";

		/// <summary>
		/// The advanced options, which will default to configuring different kinds of target using default configuration.
		/// </summary>
		/// <remarks>
		/// This is an overloaded view of the <see cref="LogTargetConfigurationBase.Advanced"/>
		/// property that helps uses avoid casting in their own code.
		/// </remarks>
		[DataMember(Order = int.MaxValue)]
		[JsonConfEditor
		(
			Label = "$$MFiles_VaultApplications_Logging_Advanced_Label",
			HelpText = "$$MFiles_VaultApplications_Logging_Advanced_HelpText",
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Enabled' && .value == true }"
		)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin, ViewBy = SecurityAttribute.UserLevel.Admin)]
		public new AdvancedConfiguration Advanced
		{
			// The base property may hold an advanced configuration of another type; in that case
			// "as" yields null rather than throwing, which is why callers use Advanced?.
			get => base.Advanced as AdvancedConfiguration;
			set => base.Advanced = value;
		}

		/// <summary>
		/// Returns validation findings, such as between configuration parameters
		/// </summary>
		/// <returns></returns>
		public override IEnumerable<ValidationFinding> GetValidationFindings()
		{
			// A base implementation that returns null is treated as no findings instead of failing
			// the enumeration.
			foreach(var finding in base.GetValidationFindings() ?? new ValidationFinding[0])
				yield return finding;

			// A null Advanced counts as an unconfigured layout and gives the same warning as a
			// blank one.
			if (string.IsNullOrWhiteSpace(Advanced?.Layout))
			{
				yield return new ValidationFinding
				(
					ValidationFindingType.Warning,
					this.GetType().FullName + ".Advanced.Layout",
					Findings.LayoutNotConfigured
				);
			}
		}

		/// <summary>
		/// Looks for escaped new lines, tabs and carriage returns in the layout and converts them directly into new lines, tabs and carriage returns respectively
		/// </summary>
		/// <param name="confLayout">Layout, which may possibly contain escaped new lines, tabs and carriage returns</param>
		/// <param name="defaultLayout">Default layout to utilize if none is provided or the layout is not configured</param>
		/// <returns></returns>
		public static string UnescapeNewLinesAndTabs(string confLayout, string defaultLayout = null)
		{
			// A blank or whitespace-only layout falls back to defaultLayout, which may itself be
			// null.
			var layoutToReturn = !string.IsNullOrWhiteSpace(confLayout) ? confLayout : defaultLayout;

			// Regex.Replace throws ArgumentNullException when the input is null, so a blank
			// confLayout with no default fails here. Example: "a\\tb" (backslash, t) becomes
			// "a<TAB>b", while "a\\\\tb" (two backslashes, t) becomes the literal "a\\tb".
			return LayoutUnescapeRegex.Replace
			(
				input: layoutToReturn,
				evaluator: (match) => match.Value == @"\n" ? "\n"
					: match.Value == @"\r" ? "\r"
					: match.Value == @"\t" ? "\t"
					: match.Value == @"\\n" ? @"\n"
					: match.Value == @"\\r" ? @"\r"
					: match.Value == @"\\t" ? @"\t"
					: match.Value
			);
		}

		/// <summary>
		/// Matches one or two backslashes followed by n, r or t; the double-backslash form is how a
		/// literal escape is kept. With three backslashes the first one stays and the last two form
		/// the match.
		/// </summary>
		static Regex LayoutUnescapeRegex { get; }
			= new Regex(@"\\{1,2}[nrt]");

		/// <summary>
		/// A base class for authoring log target advanced configuration based upon NLog
		/// </summary>
		[DataContract]
		[UsesNLogResourceManager]
		public new class AdvancedConfiguration
			: LogTargetConfigurationBase.AdvancedConfiguration
		{
			/// <summary>
			/// Template for a MFiles specific layout, to offer uniform logging output for diagnostic artifacts
			/// </summary>
			[DataMember(Order = 0)]
			[JsonConfEditor
			(
				DefaultValue = NLogLogTargetConfigurationBase.DefaultLayout,
				Label = "$$NLog_Layout_Label",
				HelpText = "$$NLog_LayoutRenderers_HelpText"
			)]
			[Security(ChangeBy = SecurityAttribute.UserLevel.Admin, ViewBy = SecurityAttribute.UserLevel.Admin)]
			public string Layout { get; set; } = DefaultLayout;
		}
	}
}
