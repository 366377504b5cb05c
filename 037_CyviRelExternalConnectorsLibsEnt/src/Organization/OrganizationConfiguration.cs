using System.Collections.Generic;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors.Organization
{
    /// <summary>
    /// Keyword lists read from the embedded org_resources JSON.
    /// </summary>
    public class OrganizationConfiguration
    {
        public List<string> Stopwords { get; set; } = new List<string>();
        public List<string> Prefixes { get; set; } = new List<string>();
        public List<string> Terms { get; set; } = new List<string>();
        public List<OrganizationSuffix> Suffixes { get; set; } = new List<OrganizationSuffix>();
    }

    /// <summary>
    /// A legal-form suffix such as "Ltd" and how names carrying it are treated.
    /// </summary>
    public class OrganizationSuffix
    {
        public string Suffix { get; set; }
        public bool IsCaseInsensitive { get; set; }
        public bool IsValidWithoutSuffix { get; set; }
        public bool IsValidWithOtherSuffixes { get; set; }
    }
}
