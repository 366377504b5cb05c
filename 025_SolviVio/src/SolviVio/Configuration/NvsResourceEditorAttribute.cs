using MFilesAPI;
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration
{
    /// <summary>
    /// Attribute for a named value storage resource editor.
    /// </summary>
    public class NvsResourceEditorAttribute : ExtendedJsonConfEditorAttribute
    {
        /// <summary>
        /// Creates an instance of the <see cref="NvsResourceEditorAttribute"/>-class
        /// with the specified <see cref="NvsNamespace"/>.
        /// </summary>
        /// <param name="nvsNamespace">Nvs namespace.</param>
        public NvsResourceEditorAttribute(string nvsNamespace)
            : base()
        {
            // Every instance uses this editor type; the namespace comes from the constructor
            // argument and can still be changed through the property.
            this.TypeEditor = "nvs-resource";
            this.NvsNamespace = nvsNamespace;
        }

        /// <summary>
        /// Only members marked DataMember are serialized, under the short names the editor reads.
        /// </summary>
        [DataContract]
        private class NvsResourceSettings
        { 
            [DataMember(Name ="nvsType")]
            public MFNamedValueType NvsType { get; set; }

            [DataMember(Name="nvsNs")]
            public string NvsNs { get; set; }
            /// <summary>
            /// Left out of the output when null, so an unused content key does not appear as null.
            /// </summary>
            [DataMember(Name="nvsContentKey", EmitDefaultValue=false)]
            public string NvsContentKey { get; set; }
            /// <summary>
            /// Left out when null, like the content key.
            /// </summary>
            [DataMember(Name="nvsMetaKey", EmitDefaultValue=false)]
            public string NvsMetaKey { get; set; }
            [DataMember(Name="base64Encode")]
            public bool Base64Encode { get; set; }

            /// <summary>
            /// Always written, so an unset MaxSize is sent as 0.
            /// </summary>
            [DataMember(Name="maxSize")]
            public int MaxSize { get; set; }

            /// <summary>
            /// Always written, so a null array is sent as null rather than left out.
            /// </summary>
            [DataMember(Name="allowedExtensions")]
            public string[] AllowedExtensions { get; set; }

            [DataMember(Name="filters", EmitDefaultValue = false)]
            public string Filters { get; set; }

            [DataMember(Name="extension", EmitDefaultValue = false)]
            public string Extension { get; set; }
        }


        /// <summary>
        /// Nvs type.
        /// </summary>
        public MFNamedValueType NvsType { get; set; } = MFNamedValueType.MFNamedValueTypeFile;

        /// <summary>
        /// Defaults to true, so content is encoded as Base64 unless turned off.
        /// </summary>
        public bool Base64Encode { get; set; } = true;
        
        /// <summary>
        /// Nvs namespace.
        /// </summary>
        public string NvsNamespace { get; set; }

        /// <summary>
        /// Nvs content key (can be null if not used).
        /// </summary>
        public string NvsContentKey { get; set; }

        /// <summary>
        /// Nvs meta key (can be null if not used).
        /// </summary>
        public string NvsMetaKey { get; set; }

        /// <summary>
        /// Max size of the resource.
        /// </summary>
        public int MaxSize { get; set; }

        /// <summary>
        /// Allowed extensions for the resource upload.
        /// </summary>
        public string[] AllowedExtensions { get; set; }

        /// <summary>
        /// Filters (optional) used for the editor.
        /// </summary>
        public string Filters { get; set; }

        /// <summary>
        /// Extension (optional).
        /// </summary>
        public string Extension { get; set; }

        /// <inheritdoc />
        public override bool HasOptions()
        {
            // Always reports options because resourceSettings is added unconditionally by
            // GetOptions.
            return true;    // Always has.
        }

        /// <inheritdoc />
        public override object GetOptions()
        {
            dynamic baseOptions = base.GetOptions();
            // Builds a fresh settings object on every call and replaces any resourceSettings the
            // base options already held.
            baseOptions.resourceSettings = new NvsResourceSettings()
            { 
                NvsType = this.NvsType,
                NvsNs = this.NvsNamespace,
                NvsContentKey = this.NvsContentKey,
                NvsMetaKey = this.NvsMetaKey,
                MaxSize = this.MaxSize,
                AllowedExtensions = this.AllowedExtensions,
                Filters = this.Filters,
                Extension = this.Extension,
                Base64Encode = this.Base64Encode
            };
            return baseOptions;
        }
    }
}
