using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Terminologies;
using SolviVio.Configuration;
using SolviVio.Configuration.JsonAdaptor;
using MFilesAPI;

namespace CyviRel.Extensibility.Framework.Terminologies
{
    /// <summary>
    /// Structure for building <see cref="TermMap" /> instances.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(ExtendsEditor = "TermMap", NameMember = "termValue", UseNonPublicMembers = true)]
    internal sealed class TermMapData : TermMap
    {
        /// <inheritdoc />
        public override string Term => this.TermData;

        /// <inheritdoc />
        public override TypedValue GetValue(Vault vault = null) => ((MFJsonObjectAdaptor<TypedValue>)this.ValueData).ToApiObject(vault);

        /// <summary>
        /// Data for <see cref="TermMap.Value" />.
        /// </summary>
        [DataMember(Name = "mfValue", Order = 2, EmitDefaultValue = false)]
        [JsonConfEditor(
            Label = "Value",
            IsRequired = true
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal TypedValueJA ValueData { get; set; }

        /// <summary>
        /// Data for <see cref="TermMap.InstanceTerms" />.
        /// </summary>
        [DataMember(Name = "instanceTerms", Order = 3, EmitDefaultValue = false)]
        [JsonConfEditor(
            Label = "Value Mappings",
            ShowWhen = ".parent._children{.key == 'termValue' && .term.hasInstanceTerms == true }",
            Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal List<TermMapData> InstanceTermsData { get; set; } = new List<TermMapData>();

        /// <inheritdoc />
        public override IEnumerable<TermMap> InstanceTerms => new List<TermMap>(this.InstanceTermsData);

        /// <summary>
        /// Data term for <see cref="TermMap.Term" />.
        /// </summary>
        [DataMember(Name = "termValue", Order = 1, EmitDefaultValue = false)]
        [JsonConfEditor(
            Label = "Term Value",
            TypeEditor = "TermOptions",
            IsRequired = true
        )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal string TermData { get; set; } = "";

        /// <summary>
        /// Subterm data for terms
        /// </summary>
        [DataMember(Name = "subTerms", Order = 4, EmitDefaultValue = false)]
        [JsonConfEditor(
            Label = "Subterms",
            ShowWhen = ".parent._children{.key == 'termValue' && .term.hasSubTerms == true }",
            Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        internal IEnumerable<SubTermMapData> SubTermsData { get; set; } = new List<SubTermMapData>();

        /// <inheritdoc />
        public override IEnumerable<SubTermMap> SubTerms => new List<SubTermMap>(this.SubTermsData);
    }
}
