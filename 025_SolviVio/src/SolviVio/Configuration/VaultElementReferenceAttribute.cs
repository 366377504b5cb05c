using System;
using System.Runtime.Serialization;
using System.Linq;
using Newtonsoft.Json;
using System.ComponentModel;
using MFilesAPI;

namespace SolviVio.Configuration
{
	/// <summary>
	/// A base class for attributes that allow us to identify vault configurations.
	/// </summary>
	[Serializable]
	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	[DataContract]
	public abstract class VaultElementReferenceAttribute
		: System.Attribute
	{
		/// <summary>
		/// Determines whether the portion of the validation context is required.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[DefaultValue(true)]
		public bool Required { get; set; }

		/// <summary>
		/// Specifies whether this configuration item should be checked against a vault.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[DefaultValue(true)]
		public bool Validate { get; set; }

		/// <summary>
		/// Allow this property to not contain a value.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public bool AllowEmpty { get; set; }

		/// <summary>
		/// Type of the attribute to find.
		/// </summary>
		public System.Type AttributeType
		{
			get;
			protected set;
		}

		/// <summary>
		/// Name of the member that holds the reference.
		/// </summary>
		public string RefMember { get; set; }

		/// <summary>
		/// Constructor for base class.
		/// </summary>
		public VaultElementReferenceAttribute()
		{
			// Required and Validate default to true to match their DefaultValue attributes, so
			// values equal to the default are treated as default when serialized.
			this.Required = true;
			this.Validate = true;
			this.AllowEmpty = false;
		}
	}
}
