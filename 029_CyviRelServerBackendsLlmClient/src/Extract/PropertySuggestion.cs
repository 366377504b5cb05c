using System;

namespace CyviRel.ServerBackends.Llm.Client.Extract
{
	///<summary>
	/// Suggestion of extracted property or property for M-Files.
	///</summary>
	public class PropertySuggestion : PropertyDefinition
	{
		///<summary>
		/// The text data to store for an object in M-Files. Should not be set when the property definition is a value list value.
		///</summary>
		public string TextData { get; set; }

		///<summary>
		/// The date data to store for an object in M-Files. (If the data type of the property definition is a timestamp).
		///</summary>
		public DateTime? DateData { get; set; }

		///<summary>
		/// The integer or large integer data to store for an object in M-Files. (If the data type of the property definition is a long or integer).
		///</summary>
		public long? IntegerData { get; set; }

		///<summary>
		/// The real data to store for an object in M-Files. (If the data type of the property definition is a floating point number).
		///</summary>
		public double? RealData { get; set; }

		///<summary>
		/// The boolean data to store for an object in M-Files. (If the data type of the property definition is a boolean).
		///</summary>
		public bool? BooleanData { get; set; }

		///<summary>
		/// The item id of the value list value to store for an object in M-Files.
		///</summary>
		public int? ValueListItemId { get; set; }

		///<summary>
		/// Reason suggesetd. Contents can vary based on the mode which was used.
		///</summary>
		public string Reasoning { get; set; }

		///<summary>
		/// Confidence score for the suggestion
		///</summary>
		public double Confidence { get; set; }

		///<summary>
		/// A suggested prompt which can be used to refine the prompt if the result is unsatisfactory
		///</summary>
		public string Instruction { get; set; }
    }
}
