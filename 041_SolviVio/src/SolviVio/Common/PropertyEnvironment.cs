using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Trivial environment implementation for property contexts.
	/// </summary>
	public class PropertyEnvironment
		: EnvironmentBase
		, IPropertyEnvironment
	{
		/// <summary>
		/// The property definition.
		/// </summary>
		public MFilesAPI.PropertyDef PropertyDefinition
		{
			get
			{
				if (this.propertyDefinitionLocalClone == null
					&& this.PropertyDefinitionExternal != null)
				{
					// ToLocal clones the property definition, so this does not share the
					// external object.
					this.propertyDefinitionLocalClone = ((MFilesAPI.PropertyDef)this.PropertyDefinitionExternal).ToLocal();
				}
				return this.propertyDefinitionLocalClone;
			}
		}
		/// <summary>
		/// The property definition, as an external object.
		/// </summary>
		public object PropertyDefinitionExternal { private get; set; }
		// Local copy of external data.
		private MFilesAPI.PropertyDef propertyDefinitionLocalClone;
		/// <summary>
		/// The property value.
		/// </summary>
		public MFilesAPI.PropertyValue PropertyValue
		{
			get
			{
				if (this.propertyValueLocalClone == null
					&& this.PropertyValueExternal != null)
				{
					// The property value is copied on first read.
					this.propertyValueLocalClone = ((MFilesAPI.PropertyValue)this.PropertyValueExternal).ToLocal();
				}
				return this.propertyValueLocalClone;
			}
		}
		/// <summary>
		/// The property value, as an external object.
		/// </summary>
		public object PropertyValueExternal { private get; set; }
		// Local clone of external data.
		private MFilesAPI.PropertyValue propertyValueLocalClone;

        /// <summary>
        /// The last used value.
        /// </summary>
        public MFilesAPI.TypedValue LastUsed
        {
            get
            {
                if (this.lastUsedLocalClone == null
                    && this.LastUsedExternal != null)
                {
                    // The last used value is copied lazily and kept for later reads.
                    this.lastUsedLocalClone = ((MFilesAPI.TypedValue)this.LastUsedExternal).ToLocal();
                }
                return this.lastUsedLocalClone;
            }
        }
        /// <summary>
		/// The last used value, as an external object.
		/// </summary>
		public object LastUsedExternal { private get; set; }
        // Local clone of external data.
        private MFilesAPI.TypedValue lastUsedLocalClone;
	}
}
