using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.JsonEditor
{
	/// <summary>
	/// Value option for a <see cref="OptionsAttribute"/>.
	/// </summary>
	[DataContract]
	public class ValueOption
	{
		/// <summary>
		/// The actual <see cref="object"/> value for <see cref="OptionsAttribute"/>.
		/// </summary>
		[DataMember(Name = "value")]
		public object Value { get; set; }

		/// <summary>
		/// The <see cref="string"/> label to display for <see cref="OptionsAttribute"/>.
		/// </summary>
		[DataMember(Name = "label")]
		public string Label { get; set; }

		/// <summary>
		/// A <see cref="Boolean"/> stating whether the option must be displayed in UI.
		/// </summary>
		[DataMember(Name = "hidden")]
		public bool Hidden { get; set; }

		/// <summary>
		/// A <see cref="string"/> representing the help text for <see cref="OptionsAttribute"/>.
		/// </summary>
		[DataMember(Name = "helpText", EmitDefaultValue = false)]
		public string HelpText { get; set; }
	}
}
