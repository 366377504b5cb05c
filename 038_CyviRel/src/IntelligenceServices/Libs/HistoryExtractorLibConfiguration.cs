using SolviVio.Configuration;
using MFilesAPI;
namespace CyviRel.IntelligenceServices.Libs
{
    public class HistoryExtractorLibConfiguration
    {
        public enum ClassRestrictionPolicy
        {
            SameClassOnly = 0,
            SameClassIfAvailable = 1,
            AnyClass = 2
        }
        public enum SortKey
        {
            LastModifiedDate,
            CreatedDate,
            StatusChangedDate
        }
        /// <summary>
        /// The defaults below apply only to objects built through property setters. The constructor
        /// overwrites all of them.
        /// </summary>
        public bool OnlyEmptyProperties { get; set; } = true;
        /// <summary>
        /// A value has to appear in at least this many objects to be suggested.
        /// </summary>
        public int MinFrequency { get; set; } = 2; 
        public bool OnlyCreatedByCurrentUser { get; set; } = true;
        /// <summary>
        /// Age limit in days, measured on the SortBy date. Zero or less turns the limit off.
        /// </summary>
        public int MaxAge { get; set; } = 365;

        /// <param name="onlyEmptyProperties">Whether the plugin is only for empty properties</param>
        /// <param name="minFrequency">Minimum times the property value must occur for it to be a suggestion</param>
        /// <param name="sortBy">The key to sort by for recency</param>
        /// <param name="onlyCreatedByCurrentUser">Whether to only include objects created by the current user</param>
        /// <param name="classRestriction">Only objects of same class or all classes</param>
        /// <param name="maxAge">How old objects can be based on SortBy</param>
        public HistoryExtractorLibConfiguration(bool onlyEmptyProperties, int minFrequency, SortKey sortBy, bool onlyCreatedByCurrentUser, ClassRestrictionPolicy classRestriction, int maxAge)
        {
            OnlyEmptyProperties = onlyEmptyProperties;
            MinFrequency = minFrequency;
            SortBy = sortBy;
            OnlyCreatedByCurrentUser = onlyCreatedByCurrentUser;
            ClassRestriction = classRestriction;
            MaxAge = maxAge;
        }
        public SortKey SortBy { get; set; }
        /// <summary>
        /// Defaults to false, since the constructor does not set it.
        /// </summary>
        public bool OnlyLastModifiedByCurrentUser { get; set; }
        public ClassRestrictionPolicy ClassRestriction { get; set; }
    }
}
