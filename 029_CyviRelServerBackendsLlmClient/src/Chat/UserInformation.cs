namespace CyviRel.ServerBackends.Llm.Client.Chat
{
	/// <summary>
	/// Info about the current chat users
	/// </summary>

	public class UserInformation
	{
		/// <summary>
		/// The users name
		/// </summary>
		public string UserName { get; set; }

		/// <summary>
		/// The users guid id
		/// </summary>
		public string UserId { get; set; }

		/// <summary>
		/// The language for the user
		/// </summary>
		public string UserLanguage { get; set; }

		/// <inheritdoc/>
		public override string ToString()
		{
			// A null field prints as empty text, so this never throws on missing user details.
			return $"User Name = {UserName} - User Id = {UserId} - User Language = {UserLanguage}";
		}
	}
}
