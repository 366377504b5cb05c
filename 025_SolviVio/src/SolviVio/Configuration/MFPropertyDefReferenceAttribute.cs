using MFilesAPI;

namespace SolviVio.Configuration
{
	/// <summary>
	/// Attribute used to indicate whether or not we should restrict a reference (which will be a string)
	/// to allow only limited datatypes for the property definition in question.
	/// </summary>
	/// <remarks>
	/// This is entirely client-side, the configuration framework doesn't try to filter these.
	/// </remarks>
	public class MFPropertyDefReferenceAttribute
		: MFStructureReferenceAttribute
	{
		/// <summary>
		/// Gets or sets the datatypes that we wish to restrict the referenced property definitions to.
		/// </summary>
		public MFDataType[] Datatypes { get; set; }

		/// <summary>
		/// Datatypes starts null, which leaves the reference unrestricted by datatype.
		/// </summary>
		public MFPropertyDefReferenceAttribute()
		{ }

		/// <inheritdoc />
		public override bool HasOptions()
		{
			// Datatypes counts as an option only when it holds at least one entry, matching the
			// check in GetOptions.
			return base.HasOptions() ||
				(this.Datatypes != null && this.Datatypes.Length > 0);
		}

		/// <inheritdoc />
		public override object GetOptions()
		{
			// Set the datatypes into the options.
			// We'll intentionally end up overwriting anything that's already in there.
			dynamic baseOptions = base.GetOptions();
			// Runs after the base options are built, so a datatypes entry set by a parent is
			// replaced rather than merged; an empty array adds nothing.
			if (null != this.Datatypes && this.Datatypes.Length > 0)
				baseOptions.datatypes = this.Datatypes;
			return baseOptions;
		}
	}
}
