namespace CyviRel.ExternalMailSources.Components
{
	/// <summary>
	/// Defines the class for mail source authentications.
	/// </summary>
	public abstract class ExternalMailSourceAuth
	{
		/// <summary>
		/// Private constructor.
		/// </summary>
		protected ExternalMailSourceAuth()
		{
		}		
	}
}
