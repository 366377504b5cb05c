using SolviVio.Configuration;
using System;

namespace SolviVio.Common
{
	/// <summary>
	/// Base class from which all of the script attributes should be derived.
	/// </summary>
	public abstract class ScriptAttributeBase
		: Attribute
	{
		/// <summary>
		/// The priority of the script.
		/// </summary>
		public int Priority { get; set; }

		/// <summary>
		/// Identifier of the object type that the attribute will be used for.
		/// </summary>
		public object ObjectType
		{
			// Returns the resolved MFIdentifier, not the value that was assigned.
			get { return this.objectTypeIdentifier; }
			// Any assigned value, including null, is wrapped. The backing field is therefore never
			// null after construction, and matchers can call Resolve on it directly.
			set { this.objectTypeIdentifier = new MFIdentifier(value); }
		}

		/// <summary>
		/// Identifier of the class that the attribute will be used for.
		/// </summary>
		public object Class
		{
			get { return this.classIdentifier; }
			set { this.classIdentifier = new MFIdentifier(value); }
		}

		/// <summary>
		/// The object type identifier.
		/// </summary>
		protected MFIdentifier objectTypeIdentifier;

		/// <summary>
		/// The class identifier.
		/// </summary>
		protected MFIdentifier classIdentifier;

		/// <summary>
		/// Constructor.
		/// </summary>
		public ScriptAttributeBase()
		{
			// Assigning null through the setters creates empty identifiers, which matchers read as
			// "no object type or class restriction".
			this.ObjectType = null;
			this.Class = null;
			this.Priority = 0;
		}
	}
}
