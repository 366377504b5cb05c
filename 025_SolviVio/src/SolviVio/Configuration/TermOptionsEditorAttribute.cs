using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration
{
	/// <summary>
	/// Specifies the term options editor.
	/// </summary>
	public class TermOptionsEditorAttribute : JsonConfEditorAttribute
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public TermOptionsEditorAttribute()
		{
			TypeEditor = "TermOptions";
		}

		/// <summary>
		/// If true, the client will not cache the values.
		/// </summary>
		public bool DisableTermCaching { get; set; }

		/// <inheritdoc />
		public override bool HasOptions()
		{
			// Options are emitted only when caching is disabled, so the default false adds nothing
			// to the editor options.
			return
				base.HasOptions() 
				|| DisableTermCaching;
		}
		/// <inheritdoc />
		public override object GetOptions()
		{
			dynamic options = base.GetOptions();
			if(DisableTermCaching)
				options.disableTermCaching = DisableTermCaching;
			return options;
		}


	}


}
