using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Utils;
using System.Linq;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors.Organization
{
    /// <summary>
    /// Decides whether a pattern match can be an organization name at all.
    /// </summary>
    public class OrganizationConfidenceCalculator<T> where T : EntityAnnotation
    {
        /// <summary>
        /// A candidate has at least one capitalized word that is neither a stop word nor an
        /// organization term, so "The Board" or "of the Company" are rejected.
        /// </summary>
        public bool IsCandidateOrganization(string entity)
        {
            var terms = EntityExtractorUtils.Tokenize(entity);
            return terms.Any(term => term.Any(char.IsUpper)
                && !OrganizationKeywordUtils.StopWords.Contains(term)
                && !OrganizationKeywordUtils.OrgTerms.Contains(term));
        }
    }
}
