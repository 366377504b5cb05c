using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace SolviVio.Configuration.Domain
{
	/// <summary>
	/// Location information for commands presented in the M-Files desktop ribbon button bar UI element.
	/// </summary>
	[Serializable]
	[System.Runtime.Serialization.DataContractAttribute]
	public class ButtonBarCommandLocation
		: ICommandLocation
	{

		/// <summary>
		/// Command container - always <see cref="CommandContainer" />.<see cref="CommandContainer.DomainButtonBar"/>.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "container")]
		[JsonConverter(typeof(StringEnumConverter))]
		public CommandContainer Container => CommandContainer.DomainButtonBar;

		/// <summary>
		/// Priority of this command.
		/// Higher values are usually present further "up" in the ribbon button bar.
		/// Values from negative to positive supported.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "priority")]
		public int Priority { get; set; }

		/// <summary>
		/// Command button style.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "style")]
		[JsonConverter(typeof(StringEnumConverter))]
		public CommandButtonStyle Style { get; set; }
		
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="priority">See <see cref="Priority" />.</param>
		/// <param name="style">See <see cref="Style" />.</param>
		[JsonConstructor]
		public ButtonBarCommandLocation(
			int priority = 0,
			CommandButtonStyle style = CommandButtonStyle.Default
		)
		{
			// JsonConstructor makes Json.NET bind "priority" and "style" through these parameters.
			// A missing key falls back to 0 or Default.
			this.Priority = priority;
			this.Style = style;
		}

	}
}
