using SolviVio.Configuration.Logging.NLog.Configuration;
using SolviVio.Configuration.Logging.NLog.Resources;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Logging.Targets
{
	/// <summary>
	/// Contains advanced configuration for a <see cref="DatabaseTargetParameter"/>.
	/// </summary>
	[DataContract]
	[UsesNLogResourceManager]
	public class DatabaseTargetParameterAdvancedConfiguration
	{
		/// <summary>
		/// Gets or sets culture info, e.g. en-GB.
		/// </summary>
		[DataMember]
		[JsonConfEditor(
			TypeEditor = "options",
			Label = "$$NLog_Targets_DatabaseTarget_Parameters_Culture_Label",
			HelpText = "$$NLog_Targets_DatabaseTarget_Parameters_Culture_HelpText"
		)]
		[ValueOptions(typeof(CultureOptionProvider))]
		public string Culture { get; set; }
	}
}
