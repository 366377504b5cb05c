namespace SolviVio.Configuration
{
    /// <summary>
    /// How to restrict a reference to substructures, e.g. property definitions being assigned to classes, etc.
    /// </summary>
    /// <remarks>
    /// This is client-side only -- the server (.NET API) is smart enough and doesn't need this processing.
    /// </remarks>
    public class MFSubstructureReferenceAttribute
		: MFStructureReferenceAttribute
	{
		/// <summary>
		/// The path to employ when filtering which references will be shown.
		/// </summary>
		public string FilterReferencePath { get; set; }

		/// <summary>
		/// The path to employ when filtering which child references will be shown.
		/// </summary>
		public string ChildFilterReferencePath { get; set; }

		/// <summary>
		/// Both filter paths start null, which HasOptions and GetOptions treat as no filter.
		/// </summary>
		public MFSubstructureReferenceAttribute()
		{ }

		/// <inheritdoc />
		public override bool HasOptions()
		{
			// Null and empty paths are treated alike, so an empty string never reaches the
			// options.
			return base.HasOptions()
				|| !string.IsNullOrEmpty(this.FilterReferencePath)
				|| !string.IsNullOrEmpty(this.ChildFilterReferencePath);
		}

		/// <inheritdoc />
		public override object GetOptions()
		{

			// Get the options so far.
			dynamic baseOptions = base.GetOptions();

			// Add in any restrictions that we may have.
			if (!string.IsNullOrEmpty(FilterReferencePath))
				baseOptions.filterReferencePath = FilterReferencePath;

			// The child path is added into an existing childOptions object when the base already
			// made one, such as for child reference types, so both restrictions sit side by side
			// instead of replacing each other.
			if (!string.IsNullOrEmpty(ChildFilterReferencePath))
			{
				// Create child options if required.
				if (!HasAttr(baseOptions, "childOptions"))
					baseOptions.childOptions = new System.Dynamic.ExpandoObject();

				// Set the child restriction.
				baseOptions.childOptions.filterReferencePath = this.ChildFilterReferencePath;
			}

			// ...and return as before.
			return baseOptions;
		}
	}
}
