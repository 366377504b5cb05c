namespace SolviVio.Configuration
{
	/// <summary>
	/// Attribute used to describe how the mfstructure reference fields should work.
	/// </summary>
	/// <remarks>
	/// This is client-side only -- the server (.NET API) is smart enough and doesn't need this processing.
	/// </remarks>
	public class MFStructureReferenceAttribute
		: JsonConfEditorAttribute
	{

		/// <summary>
		/// Describes the different forms of references that can be made.
		/// </summary>
		public enum MFStructureReferenceType
		{
			/// <summary>
			/// The reference is of form "50"
			/// </summary>
			ID = 0,
			/// <summary>
			/// The reference is of form "0/50"
			/// </summary>
			ObjID = 1,
			/// <summary>
			/// The reference is an alias, e.g. "MFBuiltInPropertyDefDescription"
			/// </summary>
			Alias = 2,
			/// <summary>
			/// The reference is a guid (with the curly braces).
			/// </summary>
			Guid = 3,
			/// <summary>
			/// The reference is an external ID, e.g. "E.50"
			/// </summary>
			ExternalID = 4
		}

		/// <summary>
		/// Gets or sets the reference types that we're limited to.
		/// </summary>
		public MFStructureReferenceType[] ChildRestrictReferenceTypes { get; set; }

		/// <summary>
		/// Gets or sets the reference types that the references must be of.
		/// </summary>
		public MFStructureReferenceType[] RestrictReferenceTypes { get; set; }

		/// <summary>
		/// Both restriction arrays start null, so any reference form is allowed until one is set.
		/// </summary>
		public MFStructureReferenceAttribute()
		{ }

		/// <inheritdoc />
		public override bool HasOptions()
		{
			// Empty arrays count as no restriction, so an attribute with only empty arrays reports
			// no options unless the base class has some.
			return
				base.HasOptions() ||
				(this.RestrictReferenceTypes != null && RestrictReferenceTypes.Length > 0) ||
				(this.ChildRestrictReferenceTypes != null && this.ChildRestrictReferenceTypes.Length > 0);
		}

		/// <inheritdoc />
		public override object GetOptions()
		{
            // Get the options so far.
            dynamic baseOptions = base.GetOptions();

			// Add these as options.
			if (null != this.RestrictReferenceTypes && this.RestrictReferenceTypes.Length > 0)
				baseOptions.restrictReferenceTypes = this.RestrictReferenceTypes;

			// If we have a child.
			if (null != this.ChildRestrictReferenceTypes && this.ChildRestrictReferenceTypes.Length > 0)
			{
				// If there are no child options, then we create a blank.
				if (!((System.Collections.Generic.IDictionary<string, object>)baseOptions).ContainsKey("childOptions"))
					baseOptions.childOptions = new System.Dynamic.ExpandoObject();

				// And set the child restrictions on top.
				baseOptions.childOptions.restrictReferenceTypes = this.ChildRestrictReferenceTypes;
			}

			// Return the result.
			return baseOptions;
		}
	}
}
