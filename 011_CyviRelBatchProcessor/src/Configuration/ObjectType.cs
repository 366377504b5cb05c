using SolviVio.Configuration;

namespace CyviRel.BatchProcessor.Configuration
{
	/// <summary>
	/// Object sub classes for the object type for JSON configuration editor
	/// </summary>
	public enum ObjectType
	{
		/// <summary>
		/// A default placeholder that asks the user to pick a value; it does not choose any object
		/// kind.
		/// </summary>
		[JsonConfEditor(Label = "Please select from dropdown")]
		Unspecified,
		/// <summary>
		/// Indicates ManagedObject sub class for ObjectType
		/// </summary>
		Managed,
		/// <summary>
		/// Indicates UnmanagedObject sub class for ObjectType
		/// </summary>
		Unmanaged,
		/// <summary>
		/// Indicates both
		/// </summary>
		Both,
	}
}
