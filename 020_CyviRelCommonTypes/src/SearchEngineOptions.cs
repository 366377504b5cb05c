/*
 * Picks a search engine and carries options specific to that engine. Reading EngineSpecificOptions
 * yields null for Unspecified and DtSearch. For any other engine it creates an empty EngineOptions
 * on first read. EngineOptions holds one IdolOptions slot.
 */
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types {
    [NativeType("CMF_SearchEngineOptions", CustomSerializer = true )]
    [DataContract]
    public class SearchEngineOptions {

        [DataMember]
        public SearchEngine Engine {
            get; 
            set; 
        }

        EngineOptions engineOptions;
        [DataMember]
        public EngineOptions EngineSpecificOptions {
            get {
                // Unspecified and DtSearch take no engine-specific options, so this returns null for
                // them whatever was assigned.
                if (this.Engine == SearchEngine.Unspecified || this.Engine == SearchEngine.DtSearch)
                    return null;
                
                // Lazy creation lets callers write options.EngineSpecificOptions.Idol = x directly
                // once Engine is set.
                if (engineOptions == null) {
                    engineOptions = new EngineOptions();
                }
                return engineOptions;
            }
            // Stores the value whatever Engine is, so options assigned while Engine is Unspecified
            // appear once Engine changes.
            set {
                this.engineOptions = value;
            }
        }

        [DataContract]
        public class EngineOptions {
            IdolOptions asIdolOptions;

            public EngineOptions() { }
            /// <summary>
            /// Builds a new IdolOptions from the argument instead of keeping the caller's
            /// reference.
            /// </summary>
            public EngineOptions(IdolOptions options) {
                this.asIdolOptions = new IdolOptions(options);
            }

            /// <summary>
            /// Copies a non-null Idol through the IdolOptions constructor, and a null Idol stays
            /// null.
            /// </summary>
            internal EngineOptions(EngineOptions source) {
                if (source.asIdolOptions != null) {
                    this.asIdolOptions = new IdolOptions(source.asIdolOptions);
                }
            }

            /// <summary>
            /// The setter keeps the given reference as is, unlike the constructors, which build a
            /// new IdolOptions.
            /// </summary>
            [DataMember]
            public IdolOptions Idol {
                get {
                    return asIdolOptions;
                }
                set {
                    this.asIdolOptions = value;
                }
            }
        }
    }
}
