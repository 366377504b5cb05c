using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Organization;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors
{
    /// <summary>
    /// Extracts organization entities from unstructured text using built-in rules.
    /// </summary>
    public class EntityExtractor
    {
        /// <summary>
        /// When false, ExtractEntities returns an empty list.
        /// </summary>
        public bool ExtractOrganizations { get; set; } = true;
        public String SourceName { get; set; }

        /// <summary>
        /// Constructs a new instance of EntityExtractor.
        /// </summary>
        /// <param name="timeoutInSeconds">Custom regex timeout; zero falls back to the default.</param>
        public EntityExtractor(uint timeoutInSeconds = 10)
        {
            // Zero would leave no usable regex timeout, so it falls back to 10 seconds.
            this.timeoutInSeconds = timeoutInSeconds == 0 ? 10 : timeoutInSeconds;
        }

        private readonly uint timeoutInSeconds;

        /// <summary>
        /// Extracts all entities from the given plaintext document using built-in rulesets.
        /// </summary>
        /// <param name="plainText">The plaintext content to process.</param>
        /// <param name="cultureInfo">The language specific culture to use forwhen processing the plaintext.</param>
        /// <returns></returns>
        public IList<EntityAnnotation> ExtractEntities(string plainText, string filePath, CultureInfo cultureInfo)
        {
            var annotations = new List<EntityAnnotation>();

            if (ExtractOrganizations)
            {
                // A fresh extractor is built per call with the current SourceName and timeout.
                var organizationExtractor = new OrganizationExtractor(SourceName, timeoutInSeconds);
                var organizationAnnotations = organizationExtractor.ExtractEntities(plainText, filePath, cultureInfo);
                annotations.AddRange(organizationAnnotations);
            }


            // The list holds only organization annotations and is empty when extraction is
            // disabled.
            return annotations;
        }
    }
}
