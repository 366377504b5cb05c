/*
 * Holds a user association method as a serializable name and enabled flag. The internal data
 * properties carry the serialized names, and read-only overrides expose them through the
 * UserAssociationMethod base type.
 */
using System;
using System.Runtime.Serialization;

using SolviVio.Configuration;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	[Serializable]
	[DataContract]
	[JsonConfEditor(UseNonPublicMembers = true)]
	internal sealed class UserAssociationMethodData : CyviRel.Extensibility.ExternalRepositories.UserAssociationMethod
	{
		[DataMember(Name = "name", Order = 1)]
		[JsonConfEditor(Label = "Name")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.RepoManager)]
		internal string NameData { get; set; } = "";

		public override string Name 
		{ 
			get { return this.NameData; } 
		}

		[DataMember(Name = "enabled", Order = 2)]
		[JsonConfEditor(Label = "Enabled")]
		[Security(ChangeBy = SecurityAttribute.UserLevel.RepoManager)]
		internal bool EnabledData { get; set; }
		public override bool Enabled
		{
			get { return this.EnabledData; }
		}

        /// <summary>
        /// This leaves Name as "" and Enabled as false.
        /// </summary>
        internal UserAssociationMethodData()
        { }
        /// <summary>
        /// This chains to the two-argument constructor, so the method starts out disabled.
        /// </summary>
        internal UserAssociationMethodData(string name)
            : this(name, false)
        { }
        /// <summary>
        /// The name is stored as given, so passing null replaces the "" default.
        /// </summary>
        internal UserAssociationMethodData(string name, bool enabled)
        {
            NameData = name;
            EnabledData = enabled;
        }
    }
}
