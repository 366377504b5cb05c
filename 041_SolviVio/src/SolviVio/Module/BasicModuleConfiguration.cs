using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using System.Reflection;
using SolviVio.Configuration.AdminConfigurations;

namespace SolviVio.Module
{
	/// <summary>
	/// A basic implementation of <see cref="IModuleConfiguration" />.
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "")]
	public abstract class BasicModuleConfiguration
		: IModuleConfiguration, IConfiguration, IConfigurationValidityMask
	{
		/// <summary>
		/// A configuration identifier.
		/// </summary>
		/// <remarks>This is typically a GUID value.</remarks>
		public virtual string ConfigurationId { get; set; } = null;

		/// <summary>
		/// A resource manager for the configuration.
		/// </summary>
		public virtual System.Resources.ResourceManager ResourceManager { get; protected set; } = null;

		/// <summary>
		/// Enable or disable the module.
		/// </summary>
		[DataMember(Order = 1)]
		[JsonConfEditor(IsRequired = false, HelpTextResourceId = "ConfigHelpTextEnabled", DefaultValue = false)]
		public virtual bool Enabled { get; set; } = false;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public BasicModuleConfiguration()
			: base()
		{
			// Default enabled to "false" so "missing" is implied disabled.
			Enabled = false;
		}

		/// <summary>
		/// Return whether or not the configuration is valid.
		/// </summary>
		/// <returns>True if the configuration is valid. </returns>
		/// <remarks>Called after configuration is loaded, on every start.</remarks>
		public abstract bool Valid();

		/// <summary>
		/// Set the validity flag on the configuration.
		/// </summary>
		/// <param name="isValid"></param>
		public abstract void SetValidity(bool isValid);

		/// <summary>
		/// Hashset to tell if a member is defined.
		/// </summary>
		private HashSet<Tuple<object, MemberInfo>> definedMembers = new HashSet<Tuple<object, MemberInfo>>();

		/// <summary>
		/// Mark a member as defined when de-serialized the first time via JSON.NET (value will be null).
		/// </summary>
		/// <param name="containerObject">The containing C# object.</param>
		/// <param name="member">The configuration member.</param>
		public void MarkMemberDefined(object containerObject, MemberInfo member)
		{
			// Each entry pairs a container with a member, so the same member on two container
			// instances is tracked separately. Adding a pair that is already present leaves the
			// set unchanged.
			this.definedMembers.Add(new Tuple<object, MemberInfo>(containerObject, member));
		}

		/// <summary>
		/// Check if a member is marked as defined.
		/// </summary>
		/// <param name="containerObject">The containing C# object.</param>
		/// <param name="member">The configuration member.</param>
		/// <returns>True if the member is defined.</returns>
		public bool IsMemberDefined(object containerObject, MemberInfo member)
		{
			// Tuple equality compares both items with Equals, so a container type that overrides
			// Equals matches any equal instance, not just the one that was marked. Members that
			// were never marked report false.
			return this.definedMembers.Contains(new Tuple<object, MemberInfo>(containerObject, member));
		}
	}
}
