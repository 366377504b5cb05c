using System;
using Newtonsoft.Json;

namespace SolviVio.Configuration.DynamicList
{

	/// <summary>
	/// Options for using a dynamic list in editor options
	/// </summary>
	public abstract class DynamicListBaseAttribute : Attribute, IJsonConfEditorAttr
	{
		/// <summary>
		/// An id for a registered dataset for a dynamic list.
		/// </summary>
		public string ListName { get; set; }
		/// <summary>
		/// An offset value which can be used if you know that the domain object you are editing inside a client config
		/// is nested a fixed amount of objects below the root of your document. This way you can easily get a reference to it if you need it for your dynamic lstis.
		/// </summary>
		public int RootAncestorOffset { get; set; }
		
		/// <summary>
		/// Constructor
		/// </summary>
		public DynamicListBaseAttribute()
		{
		}

		/// <inheritdoc />
		public virtual bool HasOptions()
		{
			// Options count as present when either a list name is set or a positive offset is
			// given. A zero or negative RootAncestorOffset alone never produces options.
			return (!string.IsNullOrEmpty(this.ListName) || this.RootAncestorOffset > 0);
		}

		/// <inheritdoc />
		public virtual object GetOptions()
		{
			// An ExpandoObject is used so that only the keys actually set appear in the options.
			// Derived attributes then add their own keys to the same object.
			dynamic opts = new System.Dynamic.ExpandoObject();
			// Empty or null list names are skipped, so no "listName" key is emitted with a blank
			// value.
			if(!string.IsNullOrEmpty(this.ListName))
				opts.listName = this.ListName;

			// Only positive offsets are emitted. An offset of 0 or below is treated as "no offset"
			// and leaves the key out entirely.
			if(this.RootAncestorOffset > 0)
				opts.dynamicListRootAncestorOffset = this.RootAncestorOffset;

			// This may return an empty expando when neither value is set. Callers can use
			// HasOptions to tell that case apart.
			return opts;
		}
	}

	/// <summary>
	/// Options for using a dynamic list in editor options when used to provide a member
	/// </summary>
	public class DynamicListMemberAttribute : DynamicListBaseAttribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public DynamicListMemberAttribute() : base()
		{
		}

		/// <inheritdoc />
		public override object GetOptions()
		{
			// Base options are taken first so "listName" and the offset stay present. The member
			// flag is then added on top of them.
			dynamic opts = base.GetOptions();
			// The same ListName is written a second time under "dynamicListMember". For example,
			// ListName "docs" yields listName = "docs" and dynamicListMember = "docs".
			if(!string.IsNullOrEmpty(this.ListName))
				opts.dynamicListMember = this.ListName;
			return opts;
		}
	}

	/// <summary>
	/// Options for using a dynamic list in editor options as the root for a list
	/// </summary>
	public class DynamicListRootAttribute : Attribute, IJsonConfEditorAttr
	{

		/// <summary>
		/// An id (or ids if applicaple) for a registered a dynamic lists. One dataset per member.
		/// </summary>
		public string[] ListNames { get; set; }

		/// <summary>
		/// When set to true, child editors will also look at this attribute for explicit on/off values
		/// (in case the type editor has overridden the default member options).
		/// </summary>
		public bool ApplyToChildren { get; set; }
		
		/// <inheritdoc />
		public bool HasOptions()
		{
			// A null array and an empty array are treated alike: neither produces options.
			return (this.ListNames != null && this.ListNames.Length > 0);
		}

		/// <inheritdoc />
		public object GetOptions()
		{
			dynamic opts = new System.Dynamic.ExpandoObject();
			// The whole array is passed through as-is. Order and duplicates are kept exactly as
			// given in ListNames.
			if(this.ListNames != null && this.ListNames.Length > 0)
				opts.dynamicListRoot = this.ListNames;
			return opts;
		}
	}

	/// <summary>
	/// Options for using a dynamic list in editor options when used to support a subscriber
	/// </summary>
	public class DynamicListSubscriberAttribute : DynamicListBaseAttribute
	{
		/// <summary>
		/// Set this to denote that the list can be initially filtered by using another mode - the UI can then allow multiple modes to be selected
		/// </summary>
		public FilterMode FilterMode { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public DynamicListSubscriberAttribute() : base()
		{
		}

		/// <inheritdoc />
		public override object GetOptions()
		{
			// Built the same way as the member attribute, but it adds "dynamicListSubscriber"
			// instead. FilterMode is not written into these options.
			dynamic opts = base.GetOptions();
			if(!string.IsNullOrEmpty(this.ListName))
				opts.dynamicListSubscriber = this.ListName;
			return opts;
		}
	}

}
