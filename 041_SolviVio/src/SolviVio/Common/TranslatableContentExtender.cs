using SolviVio.Configuration;
using SolviVio.Resources;
using System.Linq;

namespace SolviVio.Common
{
    /// <summary>
    /// Extends translatable content.
    /// </summary>
    public static class TranslatableContentExtender
    {
        /// <summary>
        /// Validates translatable content configuration. (Translations must exists, only one can be default translation and non-default translation must have language set.)
        /// </summary>
        /// <param name="content">Translatable content.</param>
        /// <param name="validationResult">Validation result to which failures will be reported.</param>
        /// <param name="configuration">Configuration (will be part of the validation failure exception but will have no other user).</param>
        /// <param name="itemType">The type of item being validated.</param>
        /// <param name="item">The item identifier.</param>
        /// <param name="allowEmptyTranslations">If true, empty translations are allowed. Default value is false.</param>
        /// <returns>True if content is valid.</returns>
        public static bool Validate(this TranslatableContent content, ValidationResultBase validationResult, IConfiguration configuration, string itemType, string item, bool allowEmptyTranslations = false)
        {
            // All four checks run even after one fails, so every problem is reported at once
            // rather than only the first.
            var isValid = true;
            if(allowEmptyTranslations == false)
            {
                // Skipped when empty translations are allowed; then an entry with null or empty
                // text passes this method.
                if(content.Find(transItem => {return string.IsNullOrEmpty(transItem.Text);}) != null)
                {
                    validationResult.ReportCustomFailure(configuration, itemType, item, TextResources.ErrorEmptyTranslationsNotAllowed);
                    isValid = false;
                }
            }
            // Zero defaults and two or more defaults both fail, so an empty content list fails
            // here as well.
            if(content.FindAll(transItem => {return transItem.Default;}).Count != 1)
            {
                validationResult.ReportCustomFailure(configuration, itemType, item, TextResources.ErrorExactlyOneDefaultTranslationRequired);
                isValid = false;
            }
            // The default entry may leave its language empty; every other entry must name one.
            if(content.Find(transItem => { return transItem.Default == false && string.IsNullOrEmpty(transItem.CultureOrLanguage);})  != null)
            {
                validationResult.ReportCustomFailure(configuration, itemType, item, TextResources.ErrorLanguageNotDefinedForNonDefaultTranslation);
                isValid = false;
            }
            // Languages are compared case-insensitively, and a null language counts as "", so two
            // entries with no language count as duplicates. ToLower uses the current culture.
            if (content.GroupBy(transItem => { return transItem.CultureOrLanguage != null?  transItem.CultureOrLanguage.ToLower(): "";  }).Where(group => group.Count() > 1).Select(group => group.Key).Any()) 
            {
                validationResult.ReportCustomFailure(configuration, itemType, item, TextResources.ErrorOnlyOneTranslationPerLanguageAllowed);
                isValid = false;
            }
            return isValid;
        }
    }
}
