namespace SolviVio.Configuration.Interfaces.Domain
{
	/// <summary>
	/// Describes the various locations of commands.
	/// </summary>
	public enum CommandContainer
	{
		/// <summary>
		/// Defines that the container is not known.
		/// Commands with this container may be defined but ignored by older client applications
		/// or by those where such locations are not sensible.
		/// </summary>
		Undefined,

		/// <summary>
		/// Identifies the button bar on the domain window.
		/// Note that older client applications may not support buttons on this bar.
		/// </summary>
		DomainButtonBar,

		/// <summary>
		/// Identifies the context menu on the domain window.
		/// Note that older client applications may not support context menu items.
		/// </summary>
		DomainContextMenu,

		/// <summary>
		/// Identifies the context menu for the user configuration items.
		/// Note that older client applications may not support context menu items.
		/// </summary>
		ConfigurationContextMenu
	}
}
