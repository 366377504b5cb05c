using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace SolviVio.Configuration.Domain
{
	/// <summary>
	/// Abstract base class for all menu command locations.
	/// </summary>
	[Serializable]
	[System.Runtime.Serialization.DataContractAttribute]
	public abstract class AbstractMenuCommandLocation
		: ICommandLocation
	{

		/// <summary>
		/// Where to place the command.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "container")]
		[JsonConverter(typeof(StringEnumConverter))]
		public abstract CommandContainer Container { get; }

		/// <summary>
		/// Icon for the command (if any) to be shown on the menu item (or ribbon button).
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "icon")]
		public string Icon { get; set; }

		/// <summary>
		/// Priority of this command.
		/// Higher values are usually present further "up" in the parent command.
		/// Values from negative to positive supported.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "priority")]
		public int Priority { get; set; }

		/// <summary>
		/// Separator before the command in the container.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "separatorBefore")]
		public bool SeparatorBefore { get; set; }

		/// <summary>
		/// No separator after the command in the container.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "noSeparatorAfter")]
		public bool NoSeparatorAfter { get; set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="priority">See <see cref="Priority" />.</param>
		/// <param name="icon">See <see cref="Icon" />.</param>
		/// <param name="separatorBefore">See <see cref="SeparatorBefore" />.</param>
		/// <param name="noSeparatorAfter">See <see cref="NoSeparatorAfter" />.</param>
		public AbstractMenuCommandLocation( 
			int priority = 0,
			string icon = null,
			bool separatorBefore = false,
			bool noSeparatorAfter = false
		)
		{
			// These values are plain settable properties, so deserializers that bypass this
			// constructor still end up with the same defaults: 0, null and false.
			this.Priority = priority;
			this.Icon = icon;
			this.SeparatorBefore = separatorBefore;
			this.NoSeparatorAfter = noSeparatorAfter;
		}

	}
}
