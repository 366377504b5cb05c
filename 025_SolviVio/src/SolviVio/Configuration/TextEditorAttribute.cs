using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration
{
	/// <summary>
	/// Specify string editor.
	/// </summary>
	public class TextEditorAttribute : JsonConfEditorAttribute
	{

		/// <summary>
		/// Constructor.
		/// </summary>
		public TextEditorAttribute()
		{
			TypeEditor = "string";
		}
		

		/// <summary>
		///  Maximum length of textfield, by default no maximum length.
		/// </summary>
		public int MaxLength { get; set; }

		/// <inheritdoc />
		public override bool HasOptions()
		{
			// A MaxLength of zero or below means no limit and is not sent to the client.
			return
				  base.HasOptions()
				  || MaxLength > 0;
		}
		/// <inheritdoc />
		public override object GetOptions()
		{
			dynamic options = base.GetOptions();
			if(MaxLength > 0)
				options.maxLength = MaxLength;
			return options;
		}
	}
}
