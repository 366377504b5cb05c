using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviVio.Configuration
{
    /// <summary>
    /// JSON configuration editor attribute for searchConditions
    /// </summary>
    /// <remarks>
    /// <para>Example usage to enable searchCondition editor and hide condition value field for condition "Blank"</para>
    /// <para>
    ///     [JsonConfSearchConditionsJAEditor]<br />
    ///     [JsonConfVisibilityConditionStringIn(nameof(SearchConditions), new[] { "Blank" }, true)]
    /// </para>
    /// <para>Example to enable as search condition builder</para>
    /// <para>
    ///     [JsonConfSearchConditionsJAEditor(IsFilter = false)]<br />
    ///     [JsonConfVisibilityConditionStringIn(nameof(SearchConditions), new[] { "Blank" }, true)]
    /// </para>
    /// </remarks>
    public class JsonConfSearchConditionsJAEditorAttribute :
        JsonConfEditorAttribute
    {
        /// <summary>
        /// Searchconditions behavior "filter"
        /// </summary>
        private const string behaviorFilter = "filter";

        /// <summary>
        /// Searchconditions behavior "search"
        /// </summary>
        private const string behaviorSearch = "search";

        /// <summary>
        /// Flag that defines the behavior in the UI. If true, a behavior as filter otherwise as search condition builder
        /// </summary>
        public bool IsFilter { get; set; }

        /// <summary>
        /// Validate added search conditions (vault view values, property)
        /// </summary>
        public bool Validate { get; set; }

        /// <summary>
        /// Creates a new JsonConfSearchConditionsJAEditor
        /// </summary>
        public JsonConfSearchConditionsJAEditorAttribute()
        {
            TypeEditor = "searchConditions";
            // Filter behavior is the default; the search builder needs IsFilter = false in the
            // attribute usage, as the example above shows.
            IsFilter = true;
            Validate = true;
        }

        /// <summary>
        /// Gets whether this editor has non-default options.
        /// </summary>
        /// <returns>Flag that defines whether this editor has non-default options</returns>
        public override bool HasOptions()
        {
            // Always true because GetOptions always writes behavior, even when IsFilter keeps its
            // default; returning base.HasOptions() here could leave the behavior out of the
            // options.
            return true;
        }

        /// <summary>
        /// Gets the options for this editor.
        /// </summary>
        /// <returns>An object that contains the options</returns>
        public override dynamic GetOptions()
        {
            var options = base.GetOptions();
            // The behavior key is always written, as "filter" when IsFilter is true and "search"
            // otherwise. Validate is not added to the options here.
            options.behavior = IsFilter ? behaviorFilter : behaviorSearch;
            return options;
        }
    }
}
