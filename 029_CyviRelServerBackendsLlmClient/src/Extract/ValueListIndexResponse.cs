namespace CyviRel.ServerBackends.Llm.Client.Extract
{
	/// <summary>
	/// Value list index response
	/// </summary>
	public class ValueListIndexResponse
	{
		/// <summary>
		/// The general error message if the request failed
		/// </summary>
		public string ErrorMessage { get; set; }

		/// <summary>
		/// The indexing time in millisecconds
		/// </summary>
		public long IndexTime { get; set; }
	}
}
