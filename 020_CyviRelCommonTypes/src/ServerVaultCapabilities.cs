/*
 * Boolean flags telling which features the server supports for a vault. All start false, so a flag
 * that was never set reads as unsupported.
 */
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types {
    [NativeType("CMF_ServerVaultCapabilities")]
    public class ServerVaultCapabilities {
        public bool VaultLoginAccountsSupported {
            get;
            set;
        }

        /// <summary>
        /// The flags are independent, and no property checks another. For example,
        /// LatestVersionPublicLinkSharingSupported can be true while PublicLinkSharingSupported is
        /// false.
        /// </summary>
        public bool PublicLinkSharingSupported {
            get;
            set;
        }

        public bool LatestVersionPublicLinkSharingSupported {
            get;
            set;
        }

        public bool FacetSearchSupported {
            get;
            set;
        }

        public bool PropertyDefSearchabilitySupported {
            get;
            set;
        }

        public bool AutomaticMetadataSupported {
            get;
            set;
        }

        public bool FileStreamingSupported {
            get;
            set;
        }

        public bool SearchOptionsSupported {
            get;
            set;
        }

        public bool JSONExtApplicationsSupported {
            get;
            set;
        }

        public bool SearchReferencedValueListItemsSupported {
            get;
            set;
        }

        public bool GetTextContentWithOptionsSupported {
            get;
            set;
        }

        public bool DetectTextLanguageSupported {
            get;
            set;
        }
    }
}
